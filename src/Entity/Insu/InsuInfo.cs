using Newtonsoft.Json;

namespace DordaVik.Entity.Insu
{
    /// <summary>
    /// The JSON attributes make psnInsuDate and pausInsuDate read the snake_case keys. The dates
    /// stay strings here, whereas InsuredInfo parses them as DateTime.
    /// </summary>
    class InsuInfo
    {
        /// <summary>
        /// 余额
        /// </summary>
        public decimal balc { get; set; }
        /// <summary>
        /// 险种类型
        /// </summary>
        [JsonProperty("insutype")]
        public string insutype { get; set; }
        /// <summary>
        /// 人员类型
        /// </summary>
        [JsonProperty("psn_type")]
        public string psn_type { get; set; }
        /// <summary>
        /// 个人参保状态
        /// </summary>
        [JsonProperty("psn_insu_stas")]
        public string psn_insu_stas { get; set; }
        /// <summary>
        /// 个人参保起始时间
        /// </summary>
        [JsonProperty("psn_insu_date")]
        public string psnInsuDate { get; set; }
        /// <summary>
        /// 暂停参保时间
        /// </summary>
        [JsonProperty("paus_insu_date")]
        public string pausInsuDate { get; set; }
    }
}
