using DordaVik.Entity.Insu;
using DordaVik.Entity.WorkInjury.Response;
using System;


namespace DordaVik.Entity.WorkInjury.Response
{
    /// <summary>
    /// Deserialization needs brdy to hold a parseable date and emp_no and the al/yl fields to hold
    /// numbers.
    /// </summary>
    class RespQ002
    {
        /// <summary>
        /// 人员编号
        /// </summary>

        public string psn_no { get; set; }
        /// <summary>
        /// 证件编号
        /// </summary>

        public string certno { get; set; }
        /// <summary>
        /// 人员姓名
        /// </summary>

        public string psn_name { get; set; }
        /// <summary>
        /// 性别
        /// </summary>

        public string gend { get; set; }
        /// <summary>
        /// 出生日期
        /// </summary>

        public DateTime brdy { get; set; }
        /// <summary>
        /// 用人单位编码
        /// </summary>

        public decimal emp_no { get; set; }
        /// <summary>
        /// 用人单位名称
        /// </summary>

        public string emp_name { get; set; }
        /// <summary>
        /// 高疗保险起付标准
        /// </summary>

        public decimal alc031 { get; set; }
        /// <summary>
        /// 基本医疗保险起付标准
        /// </summary>

        public decimal alc029 { get; set; }
        /// <summary>
        /// 大额医疗救助起付标准
        /// </summary>

        public decimal alc030 { get; set; }
        /// <summary>
        /// 个人自付一
        /// </summary>

        public decimal ylc035 { get; set; }
        /// <summary>
        /// 残疾人等级
        /// </summary>
        public decimal alc022 { get; set; }
    }

    


}
