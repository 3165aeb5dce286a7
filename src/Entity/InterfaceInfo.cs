/*
 * Plain record of one configured insurance interface for a hospital, with every field a string and
 * no defaults or checks. LoginUser keeps the current one in its interfaceInfo property, which is
 * excluded from its JSON.
 */
namespace DordaVik.Entity
{
    class InterfaceInfo
    {
        public string ID { get; set; }
        public string HospitalDr { get; set; }
        public string InterfaceNO { get; set; }
        public string InterfaceID { get; set; }
        public string InterfaceName { get; set; }
        public string HospitalNO { get; set; }
        public string HospitalLevel { get; set; }
        /// <summary>
        /// CenterURL and DLLName are stored as given; nothing here verifies or loads them.
        /// </summary>
        public string CenterURL { get; set; }
        public string DLLName { get; set; }
        public string UseFlag { get; set; }
        public string AreaCode { get; set; }
        public string SerialNO { get; set; }//序列号
        public string InsuRegionDr { get; set; }//医保区域
        public string InsuRegionFlag { get; set; }//医保区域标志
        public string HospitalName { get; set; }//医院名称
        public string InterfaceName_TY { get; set; }//统一接口名称
        public string InterfaceDr_TY { get; set; }//统一接口编号
        public string HospitalDr_TY { get; set; }//统一医院编号
        public string InsuCurrencyCataLogue { get; set; }//医保通用通用目录版本
    }
}
