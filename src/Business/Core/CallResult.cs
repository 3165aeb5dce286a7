/*
 * Holds a step's status code and message. The step's data travels separately in outParam, and
 * Error also copies its message there.
 */
namespace DordaVik.Business.Core
{
    /// <summary>
    /// 流程步骤的执行结果（code 0 为成功）；步骤的出参在 AbstractProcess.outParam 中
    /// </summary>
    internal class CallResult
    {
        public int code;
        public string message;

        public CallResult(int code, string message)
        {
            this.code = code;
            this.message = message;
        }
    }
}
