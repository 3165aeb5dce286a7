namespace MileRen.Variables
{
    /// <summary>
    /// 当前环境扩展数据
    /// </summary>
    public struct CurEvtExtend
    {
        // 是否启用事前事中分析
        public bool isOpenAnalysis;
        // 医保中心调用模式
        public string centerMode;
    }
}
