/*
 * Carries an error code, an error message and a result of any type.
 */
namespace DordaVik.Helper
{
    /// <summary>
    /// Iris服务返回值
    /// </summary>
    public class Response
    {
        public string errorCode { get; set; }
        public string errorMessage { get; set; }
        public object result { get; set; }
    }
}
