namespace DordaVik.Entity
{
    /// <summary>
    /// 医保中心调用模式
    /// </summary>
    public enum ModeEnum
    {
        REST
    }
}
