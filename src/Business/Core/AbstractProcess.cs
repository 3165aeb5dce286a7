/*
 * Base class for self-service steps. Each subclass implements Process, leaves its output or error
 * JSON in the public outParam field, and returns a CallResult whose code is 0 on success. Each
 * instance creates its own center, HIS and platform service objects.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;

namespace DordaVik.Business.Core
{
    /// <summary>
    /// 流程步骤基类：步骤把结果（或错误JSON）写入 outParam，再以 Success/Exception/Error 返回
    /// </summary>
    internal abstract class AbstractProcess
    {
        public string outParam;                                         // 步骤出参（下一步骤的入参）
        protected string errMsg;                                        // 错误信息
        protected CenterBusiness cBus = new CenterBusiness();           // 中心业务
        protected HisMainBusiness hBus = new HisMainBusiness();         // HIS主业务
        protected HisIrisServices hIS = new HisIrisServices();          // HIS服务
        protected MIIrisServices mIS = new MIIrisServices();            // 医保平台服务
        protected InvokeHelper invoker = new InvokeHelper();            // 调用帮助类

        public abstract CallResult Process(JObject input);

        protected CallResult Success()
        {
            return new CallResult(0, "");
        }

        /// <summary>
        /// The one-argument Success sets outParam. The parameterless form leaves whatever the step
        /// already wrote there.
        /// </summary>
        protected CallResult Success(string output)
        {
            outParam = output;
            return Success();
        }

        protected CallResult Exception(string detail)
        {
            return Exception(-1, "", detail);
        }

        protected CallResult Exception(int code, string message, string detail)
        {
            outParam = detail;
            return new CallResult(code, message);
        }

        /// <summary>
        /// Error puts the message in both outParam and the result. Exception keeps the message in
        /// the result and the detail in outParam.
        /// </summary>
        protected CallResult Error(string message)
        {
            outParam = message;
            return new CallResult(-1, message);
        }
    }
}
