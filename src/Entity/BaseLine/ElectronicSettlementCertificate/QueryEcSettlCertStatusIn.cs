/*
 * Carries the query fields for electronic settlement certificate status as six strings, each with
 * a Column name equal to its property name, a StringLength and a DisplayName. Through EntityBase,
 * ConvertToDBJson keys each value by that Column name, and SetHeaderText builds one grid column
 * per property sized from these attributes.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data.Linq.Mapping;

namespace DordaVik.Entity.BaseLine.ElectronicSettlementCertificate
{
    class QueryEcSettlCertStatusIn : EntityBase
    {
        /// <summary>
        /// 定点医疗机构编号
        /// </summary>    
        [Column(Storage = null, Name = nameof(FixmedinsCode), DbType = "VarChar(30)")]
        [StringLength(30)]
        [DisplayName("定点医疗机构编号")]
        public string FixmedinsCode { get; set; }


        /// <summary>
        /// 定点医疗机构名称
        /// </summary>    
        [Column(Storage = null, Name = nameof(FixmedinsName), DbType = "VarChar(255)")]
        [StringLength(255)]
        [DisplayName("定点医疗机构名称")]
        public string FixmedinsName { get; set; }


        /// <summary>
        /// 电子结算凭证代码
        /// </summary>    
        [Column(Storage = null, Name = nameof(ElecSetlCertCode), DbType = "VarChar(50)")]
        [StringLength(50)]
        [DisplayName("电子结算凭证代码")]
        public string ElecSetlCertCode { get; set; }


        /// <summary>
        /// 电子结算凭证号码
        /// </summary>    
        [Column(Storage = null, Name = nameof(ElecSetlCertNo), DbType = "VarChar(50)")]
        [StringLength(50)]
        [DisplayName("电子结算凭证号码")]
        public string ElecSetlCertNo { get; set; }


        /// <summary>
        /// 电子结算凭证校验码
        /// </summary>    
        [Column(Storage = null, Name = nameof(ElecSetlCertChkcode), DbType = "VarChar(50)")]
        [StringLength(50)]
        [DisplayName("电子结算凭证校验码")]
        public string ElecSetlCertChkcode { get; set; }


        /// <summary>
        /// 电子结算凭证类型
        /// </summary>    
        [Column(Storage = null, Name = nameof(ElecSetlCertType), DbType = "VarChar(20)")]
        [StringLength(20)]
        [DisplayName("电子结算凭证类型")]
        public string ElecSetlCertType { get; set; }
    }
}
