using DordaVik.Entity.BaseLine.Request;

namespace DordaVik.Entity.WorkInjury.Request
{
    /// <summary>
    /// This type is separate from Insu.Request.RequestQ002 and does not inherit from ReqBase1101.
    /// Its only property is the person number, serialized as psn_no.
    /// </summary>
    class RequestQ002
    {
        /// <summary>
        /// 人员编号
        /// </summary>
        [Newtonsoft.Json.JsonProperty("psn_no")]
        public string PsnNo { get; set; }
    }
}
