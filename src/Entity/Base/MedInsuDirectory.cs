/*
 * Holds one medical-insurance catalogue entry as a flat set of string properties, each tagged with
 * a DisplayName caption. Every value, including dates, prices and percentages, is kept as text
 * with no parsing or validation. Four flag properties fill in a default on first read when nothing
 * was set, while all others stay null until assigned. The class does not derive from EntityBase
 * and carries no Column or StringLength attributes, so EntityBase's header and JSON helpers cannot
 * be used on it.
 */
using System.ComponentModel;

namespace DordaVik.Entity.Base
{
    class MedInsuDirectory
    {
        [DisplayName("医院编号")]
        public string HospitalDr { get; set; }

        [DisplayName("接口编号")]
        public string InterfaceDr { get; set; }

        [DisplayName("医保编码")]
        public string Code { get; set; }

        [DisplayName("医保名称")]
        public string Name { get; set; }

        [DisplayName("目录类型")]
        public string HisType { get; set; }

        [DisplayName("目录类型名称")]
        public string HisTypeName { get; set; }

        [DisplayName("医保本地编码")]
        public string LocateCode { get; set; }

        [DisplayName("医保本地名称")]
        public string LocateName { get; set; }

        [DisplayName("本位码")]
        public string DrugSafetyStandardCode { get; set; }

        [DisplayName("剂型编码")]
        public string DosageFormCode { get; set; }

        [DisplayName("剂型名称")]
        public string DosageFormName { get; set; }

        [DisplayName("类别编码")]
        public string CategoryCode { get; set; }

        [DisplayName("类别名称")]
        public string CategoryName { get; set; }

        [DisplayName("规格")]
        public string Specification { get; set; }

        [DisplayName("规格代码")]
        public string SpecificationCode { get; set; }

        [DisplayName("包装单位")]
        public string UnitOfPackag { get; set; }

        [DisplayName("计价单位")]
        public string UnitOfValuation { get; set; }

        /// <summary>
        /// StartDate and EndDate are plain strings, so nothing here checks their format or that the
        /// start comes before the end.
        /// </summary>
        [DisplayName("开始日期")]
        public string StartDate { get; set; }

        [DisplayName("结束日期")]
        public string EndDate { get; set; }

        [DisplayName("拼音助记码")]
        public string PinyinSearchCode { get; set; }

        [DisplayName("说明")]
        public string Instructions { get; set; }

        [DisplayName("除外内容")]
        public string ExceptContent { get; set; }

        [DisplayName("项目内涵")]
        public string Connotation { get; set; }

        /// <summary>
        /// Reading ValidFlag while its backing field is null stores "1" in the field and returns
        /// it, so a getter call changes state; assigning null resets it, and the next read yields
        /// "1" again.
        /// </summary>
        [DisplayName("有效标志")]
        public string ValidFlag
        {
            get
            {
                return validFlag ?? (validFlag = "1"); // 设置并返回默认值
            }
            set
            {
                validFlag = value;
            }
        }

        [DisplayName("备注")]
        public string Note { get; set; }

        [DisplayName("批准文号")]
        public string ApprovalNO { get; set; }

        [DisplayName("版本号")]
        public string VersionNO { get; set; }

        [DisplayName("版本名称")]
        public string VersionName { get; set; }

        /// <summary>
        /// Same lazy default as ValidFlag: an unset UseFlag reads as "1", and that value is then
        /// kept in useFlag.
        /// </summary>
        [DisplayName("使用标志")]
        public string UseFlag
        {
            get
            {
                return useFlag ?? (useFlag = "1"); // 设置并返回默认值
            }
            set
            {
                useFlag = value;
            }
        }

        /// <summary>
        /// An unset SpecialFlag reads as "0", which is written back into specialFlag on that first
        /// read.
        /// </summary>
        [DisplayName("特殊药品标志")]
        public string SpecialFlag
        {
            get
            {
                return specialFlag ?? (specialFlag = "0"); // 设置并返回默认值
            }
            set
            {
                specialFlag = value;
            }
        }

        /// <summary>
        /// An unset LimitFlag reads as "0"; LimitRange below is independent and is not cleared or
        /// checked whatever this flag holds.
        /// </summary>
        [DisplayName("限制标志")]
        public string LimitFlag
        {
            get
            {
                return limitFlag ?? (limitFlag = "0"); // 设置并返回默认值
            }
            set
            {
                limitFlag = value;
            }
        }

        [DisplayName("限制范围")]
        public string LimitRange { get; set; }

        [DisplayName("唯一记录号")]
        public string UniqueRecordNO { get; set; }

        [DisplayName("厂家")]
        public string Manufacturers { get; set; }

        [DisplayName("国家项目编码")]
        public string NationalCode { get; set; }

        [DisplayName("国家项目名称")]
        public string NationalName { get; set; }

        [DisplayName("更新时间")]
        public string UpdateTime { get; set; }

        [DisplayName("收费项目等级")]
        public string ChargeItemLevel { get; set; }

        [DisplayName("收费项目等级名称")]
        public string ChargeItemLevelName { get; set; }

        /// <summary>
        /// SelfPercent, ChargeStandards and CeilingPrice are text, so any arithmetic on them needs
        /// the caller to parse them first.
        /// </summary>
        [DisplayName("自付比例")]
        public string SelfPercent { get; set; }

        [DisplayName("医疗收费项目类别")]
        public string ChargeItemType { get; set; }

        [DisplayName("收费标准")]
        public string ChargeStandards { get; set; }

        [DisplayName("最高限价")]
        public string CeilingPrice { get; set; }

        [DisplayName("包装材质")]
        public string PackagingMaterial { get; set; }

        [DisplayName("最小包装数量")]
        public string MinPackagingQuantity { get; set; }

        [DisplayName("最小制剂单位")]
        public string MinDosageUnit { get; set; }

        [DisplayName("最小包装单位")]
        public string MinPackagingUnit { get; set; }

        [DisplayName("累计增负标志")]
        public string CumulativeNegativeBurdenFlag { get; set; }
        /// <summary>
        /// Backing fields for the four defaulted flags; null means not yet read or set, and each
        /// getter replaces it with its default.
        /// </summary>
        private string validFlag;
        private string useFlag;
        private string specialFlag;
        private string limitFlag;
    }

}
