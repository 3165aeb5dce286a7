/*
 * Holds the seven status fields returned for an electronic settlement certificate, all strings
 * whose Column name matches the property name, so ConvertToDBJson output uses those property names
 * as keys. The three-character fields CertSetlType, RhredFlag and ReimFlag have the narrowest
 * limits.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data.Linq.Mapping;

namespace DordaVik.Entity.BaseLine.ElectronicSettlementCertificate
{
    /// <summary>
    /// Width example: for ElecSetlCertChkcode the 27-byte header (nine Chinese characters at three
    /// UTF-8 bytes each) beats StringLength 20, so SetHeaderText uses (int)(27 × 6.5) = 175;
    /// CertSetlType's 18-byte header beats 3, giving 117. Both stay under 200, so neither
    /// auto-sizes.
    /// </summary>
    class QueryEcSettlCertStatusOut : EntityBase
    {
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
        [Column(Storage = null, Name = nameof(ElecSetlCertChkcode), DbType = "VarChar(20)")]
        [StringLength(20)]
        [DisplayName("电子结算凭证校验码")]
        public string ElecSetlCertChkcode { get; set; }


        /// <summary>
        /// 电子结算凭证类型
        /// </summary>    
        [Column(Storage = null, Name = nameof(ElecSetlCertType), DbType = "VarChar(20)")]
        [StringLength(20)]
        [DisplayName("电子结算凭证类型")]
        public string ElecSetlCertType { get; set; }


        /// <summary>
        /// 凭证结算类型
        /// </summary>    
        [Column(Storage = null, Name = nameof(CertSetlType), DbType = "VarChar(3)")]
        [StringLength(3)]
        [DisplayName("凭证结算类型")]
        public string CertSetlType { get; set; }


        /// <summary>
        /// 冲红标志
        /// </summary>    
        [Column(Storage = null, Name = nameof(RhredFlag), DbType = "VarChar(3)")]
        [StringLength(3)]
        [DisplayName("冲红标志")]
        public string RhredFlag { get; set; }


        /// <summary>
        /// 报销标志
        /// </summary>    
        [Column(Storage = null, Name = nameof(ReimFlag), DbType = "VarChar(3)")]
        [StringLength(3)]
        [DisplayName("报销标志")]
        public string ReimFlag { get; set; }
    }
}
