using DordaVik.Entity.BaseLine.Response;

namespace DordaVik.Entity
{
    /// <summary>
    /// The wrapper fields code, message and data sit beside the baseinfo, insuInfo and idetinfo
    /// members inherited from the base.
    /// </summary>
    class Resp1101 : RespBase1101
    {
        public string code { get; set; }
        public string message { get; set; }
        public Data data { get; set; }
    }

    /// <summary>
    /// Card and certificate details are held as camelCase strings; the type name Data is general
    /// enough to collide with other types of that name.
    /// </summary>
    class Data
    {
        /// <summary>
        /// 证件号码
        /// </summary>
        public string certNo { get; set; }
        /// <summary>
        /// 卡号
        /// </summary>
        public string cardNo { get; set; }
        /// <summary>
        /// 姓名
        /// </summary>
        public string psnName { get; set; }
        /// <summary>
        /// 参保地医保区划
        /// </summary>
        public string insuplcAdmdvs { get; set; }


        /// <summary>
        /// 卡识别码
        /// </summary>
        public string cardSn { get; set; }
        /// <summary>
        /// 证件类型   见人员证件类型（CV09.00.003） 01 身份证 02 医保电子凭证
        /// </summary>
        public string psnCertType { get; set; }
        /// <summary>
        /// 就诊凭证编号
        /// </summary>
        public string mdtrtCertNo { get; set; }
        /// <summary>
        /// 就诊凭证类型  见CV09.00.002 01 电子健康卡 02 电子社会保障卡 03 身份证 04 医保电子凭证码
        /// </summary>
        public string mdtrtCertType { get; set; }
        /// <summary>
        /// 参保机构
        /// </summary>
        public string insuOrg { get; set; }
        /// <summary>
        /// 身份证号
        /// </summary>
        public string idNo { get; set; }
        /// <summary>
        /// 身份证类型
        /// </summary>
        public string idType { get; set; }
        /// <summary>
        /// 用户姓名
        /// </summary>
        public string userName { get; set; }
        /// <summary>
        /// 就诊凭证类型为“医保电子凭证码”时为电子凭证加密串，其他为空
        /// </summary>
        public string ecToken { get; set; }

    }
}
