namespace DordaVik.Variables
{
    /// <summary>
    /// 读卡信息
    /// </summary>
    public struct Card
    {
        // 卡识别码
        public string SN;
        // 卡号
        public string NO;
        // 电子凭证业务类型
        public string ecBizType;
        // 电子凭证外部业务流水号
        public string outBizNo;
        // 卡密码
        public string password;
    }
}
