namespace DordaVik.Helper
{
    /// <summary>
    /// 新版读卡通讯中间件（密码校验等），与InvokeComCenter同一中间件、同一调用方式
    /// </summary>
    public class InvokeComCenter2026 : InvokeComCenter
    {
    }
}
