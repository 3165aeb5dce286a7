/*
 * Struct of five public strings: a URL, an app id and three keys. It is copied by value on
 * assignment.
 */
namespace DordaVik.Variables
{
    /// <summary>
    /// 分支业务（移动支付、处方流转）的地址与密钥
    /// </summary>
    public struct BranchBusinessInfo
    {
        public string url;
        public string appid;
        public string secretKey;
        public string privateKey;
        public string publicKey;
    }
}
