/*
 * Struct of three public strings: two service URLs and an API key.
 */
namespace DordaVik.Variables
{
    /// <summary>
    /// 云影像服务地址与密钥
    /// </summary>
    public struct CloudImage
    {
        public string collectServerUrl;
        public string medPreServerUrl;
        public string apiKey;
    }
}
