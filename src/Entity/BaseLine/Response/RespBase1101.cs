using System;

namespace DordaVik.Entity.BaseLine.Response
{
    /// <summary>
    /// The JSON keys differ from the C# names, for example baseinfo maps to baseInfo and idetinfo
    /// to identityInfo.
    /// </summary>
    public class RespBase1101
    {
        [Newtonsoft.Json.JsonProperty("baseinfo")]
        public PersonBaseInfo baseInfo { get; set; }
        [Newtonsoft.Json.JsonProperty("insuInfo")]
        public InsuredInfo[] insuInfo { get; set; }
        [Newtonsoft.Json.JsonProperty("idetinfo")]
        public IdentityInfo[] identityInfo { get; set; }
    }


    public class PersonBaseInfo
    {
        /// <summary>
        /// 人员编号，参保人编号
        /// </summary>
        public string psn_no { get; set; }
        /// <summary>
        /// 人员证件类型 见人员证件类型（CV09.00.003）
        /// </summary>
        public string psn_cert_type { get; set; }
        /// <summary>
        /// 证件号码
        /// </summary>
        public string certno { get; set; }

        /// <summary>
        /// 人员姓名
        /// </summary>
        public string psn_name { get; set; }

        /// <summary>
        /// 性别   见CV09.00.903
        /// </summary>
        public string gend { get; set; }

        /// <summary>
        /// 民族  见国标CV09.00.022
        /// </summary>
        public string naty { get; set; }

        /// <summary>
        /// 出生日期   人员出生日期
        /// </summary>
        public DateTime brdy { get; set; }

        /// <summary>
        /// 年龄
        /// </summary>
        public decimal age { get; set; }


    }


    public class InsuredInfo
    {

        /// <summary>
        /// 账户余额 
        /// </summary>
        public decimal balc { get; set; }

        /// <summary>
        /// 险种类型  见CV09.00.352
        /// </summary>
        public string insutype { get; set; }

        /// <summary>
        /// 人员类型  见人员类别（CV09.00.007）
        /// </summary>
        public string psn_type { get; set; }

        /// <summary>
        /// 个人参保状态  见CV09.00.901
        /// </summary>
        public string psn_insu_stas { get; set; }

        /// <summary>
        /// 个人参保起始时间	个人参加某险种的起始日，用于享受缴费期间待遇。
        /// </summary>
        public DateTime psn_insu_date { get; set; }

        /// <summary>
        /// 暂停参保时间
        /// </summary>
        public DateTime paus_insu_date { get; set; }

        /// <summary>
        /// 公务员医疗补助标志  1：是 空或其他则表示否
        /// </summary>
        public string cvlserv_flag { get; set; }

        /// <summary>
        /// 参保地医保区划
        /// </summary>
        public string insuplc_admdvs { get; set; }

        /// <summary>
        /// 单位名称   单位编码对应的汉字名称
        /// </summary>
        public string emp_name { get; set; }
    }

    public class IdentityInfo
    {
        /// <summary>
        /// 人员特殊类型
        /// </summary>
        public string psn_idet_type { get; set; }

        /// <summary>
        /// 人员特殊等级
        /// </summary>
        public string psn_type_lv { get; set; }


        /// <summary>
        /// 备注
        /// </summary>
        public string memo { get; set; }

        /// <summary>
        /// 人员特殊类型开始时间	
        /// </summary>
        public DateTime begntime { get; set; }

        /// <summary>
        /// 人员特殊类型结束时间
        /// </summary>
        public DateTime endtime { get; set; }
    }
}
