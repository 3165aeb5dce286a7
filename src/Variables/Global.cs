/*
 * Keeps process-wide state in static fields shared by every caller, and writes text logs. All four
 * writeLog overloads funnel into appendLog. It uses a Log folder under curEvt.path, or under the
 * application base directory when that path is null or empty, and appends one timestamped line to
 * a per-day file. The Iris variants add an Iris_ prefix to the file name. Any exception raised
 * while logging is swallowed, so a logging failure never reaches the caller.
 */
using System;
using System.IO;

namespace DordaVik.Variables
{
    /// <summary>
    /// 全局变量：当前环境、接口、患者、结算等共享状态
    /// </summary>
    public static class Global
    {
        // 当前患者
        public static Patients pat;
        // 当前接口信息
        public static InterfaceInfo inf;
        // 当前环境
        public static currentEnvironment curEvt;
        // 当前操作员
        public static User user;
        // 自助机参数
        public static SelfServiceMachineParam ssmp;
        // 结算信息
        public static Settlements Set;
        // HIS服务配置
        public static IrisConfigue hisConfig;
        // 医保平台服务配置
        public static IrisConfigue insuConfig;
        // 操作类型
        public static string operationType = "";
        // 业务类型
        public static string businessType = "";

        /// <summary>
        /// Serializes appends from concurrent threads, so lines from two calls in this process do
        /// not interleave.
        /// </summary>
        private static readonly object logLock = new object();

        /// <summary>
        /// 写日志
        /// </summary>
        public static void writeLog(string msg)
        {
            appendLog("", msg);
        }

        /// <summary>
        /// 写日志（功能/地址、入参、出参）
        /// </summary>
        public static void writeLog(string title, string inParam, string outParam)
        {
            appendLog("", title + "\r\n入参：" + inParam + "\r\n出参：" + outParam);
        }

        /// <summary>
        /// 写Iris服务日志
        /// </summary>
        public static void writeLog_Iris(string msg)
        {
            appendLog("Iris_", msg);
        }

        /// <summary>
        /// 写Iris服务日志（服务、入参、出参）
        /// </summary>
        public static void writeLog_Iris(string title, string inParam, string outParam)
        {
            appendLog("Iris_", title + "\r\n入参：" + inParam + "\r\n出参：" + outParam);
        }

        private static void appendLog(string prefix, string msg)
        {
            try
            {
                string dir = Path.Combine(string.IsNullOrEmpty(curEvt.path) ? AppDomain.CurrentDomain.BaseDirectory : curEvt.path, "Log");
                Directory.CreateDirectory(dir);
                // The file name is the prefix plus the local date as yyyyMMdd plus .log, so a new
                // file starts each local day.
                string file = Path.Combine(dir, prefix + DateTime.Now.ToString("yyyyMMdd") + ".log");
                lock (logLock)
                {
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + "\r\n");
                }
            }
            catch
            {
            }
        }
    }
}
