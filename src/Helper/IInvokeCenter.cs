/*
 * Contract for calling the insurance center: setup, business request and file download, each
 * returning a status code.
 */
namespace DordaVik.Helper
{
    /// <summary>
    /// 医保中心调用方式
    /// </summary>
    public interface IInvokeCenter
    {
        int Init(ref string pErrMsg);
        int Business(string data, ref string pOutput, ref string pErrMsg);
        int DownloadFile(string data, ref string pOutput);
    }
}
