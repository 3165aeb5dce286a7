/*
 * Bundles per-run environment data such as addresses, message ids and the call prefix URL; copying
 * it copies the fields, but jaSession stays one shared JArray.
 */
using Newtonsoft.Json.Linq;

namespace DordaVik.Variables
{
    public struct currentEnvironment
    {
        public string path;
        // 硬件网卡mac地址
        public string mac;
        // 当前电脑ip
        public string ip;
        // 签名信息 有些平台需要
        public string signno;
        // 消息id，一般为随机生成几十几位的数值，结合业务的操作类型等信息生成，业务结束时返回，多人同时交易时可以起区分作用
        public string msgid;
        // 调用接口前缀地址
        public string URL;

        //保存新HIS交易业务断点
        public JArray jaSession;

        // 是否启用调试模式
        public bool enabledDebug;

        // 业务扩展数据
        public MileRen.Variables.CurEvtExtend ext;
    }
}
