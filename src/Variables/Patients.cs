namespace DordaVik.Variables
{
    /// <summary>
    /// One patient's visit state as a value type; methods that fill it must take it by ref or
    /// return it, or the changes are lost.
    /// </summary>
    public struct Patients
    {
        //业务类型（1-门诊，2-住院）business_type
        public string businessType;

        //adm_Dr
        public int adm_Dr;

        //就诊ID
        public string mdtrtID;

        //姓名
        public string name;

        //性别
        public string gend;

        //民族
        public string naty;

        //年龄
        public string age;

        //出生日期
        public string brdy;

        //i人员编号
        public string psn_no;

        //i险种类型
        public string insuType;

        //i医疗类别
        public string medType;

        //ID号
        public string IDNO;

        //ID类型
        public string IDType;

        //证件号码
        public string certNO;

        //证件类型
        public string certType;

        //卡号
        public string mdtrtcertNO;

        //卡类型
        public string mdtrtcertType;

        //住院诊断
        public string admDiagCode;
        public string admDiagName;

        //离院诊断
        public string discDiagCode;
        public string discDiagName;

        //参保地
        public string insuplc_admdvs;

        //就诊地
        public string mdtrtarea_admvs;

        //医保电子凭证
        public string ecToken;

        //银行卡
        public Card card;

        //结算ID
        public string settlID;

        //单据编号
        public string billID;

        //处方编号
        public string recordID;

        //f人员参保信息
        public string psn_insu_date;

        //f公务员待遇标识
        public string cvlserv_flag;
        public string balc;
        public string emp_name;
        public string psn_type;
        public string psn_insu_stas;
        public string paus_insu_date;
        public string begntime;
        /// <summary>
        /// Integer flag alongside string fields; its default is zero when never set.
        /// </summary>
        public int OtherProv;

        //住院号
        public string insuAdmNo;

        //出院诊断
        public string disCode;
        public string disName;

        //诊断手术
        public string operCode;
        public string operName;

        /// <summary>
        /// Fields without a comment keep the remote interface's naming and carry no meaning beyond
        /// their names here.
        /// </summary>
        public string DiseasecCode;
        public string DiseasecName;
        public string DiseasecType;

        //his结算编号
        public string SettID_HISJSB;

        //医保结算编号
        public string SettID_YBJSB;

        //入院病区、在院病区还是出院病区 IN - 入院病区  IN_IPT - 在院病区  IPT - 出院病区
        public string RYorCY;

        //出院时间
        public string hisDischargeTime;

        //就诊类型  1-门诊手麻  2-门诊慢病  3-急诊  4-普通住院  5-家庭病床  6-门诊特殊病
        public int admType;

        // 返回参数信息
        public string ExpContent;
           

        //返回参数信息
        public object ExpContentObj;

        /// <summary>
        /// Defaults to zero when unset, like every int field in this struct.
        /// </summary>
        public int unifPayStdType;

        public string token;


        // 扫码支付授权码
        public string payAuthNo;

        // 定位坐标
        public string uldLatlnt;

        // 医保订单ID
        public string payOrdId;

        // 支付令牌
        public string payToken;

        // 患者来源科室
        public string AdmInDepCode;

        // 住院医师/开医嘱医生
        public string admAttendDoctorNO;

        // 以下为个性化参数

        //是否修改密码
        public bool bChangePIN;
        //1/0 发药机 是/否
        public bool bPresCirul;

        // 是否工伤
        public bool isWorkInjury;

        // 工伤地点
        public string injurySite;

        // 一码付签约状态
        public string oneCodePaySignupStatus;
        /// <summary>
        /// Bools default to false, so an unset option reads as disabled.
        /// </summary>
        public bool isOneCodePayEnabled;
        public bool isNoCardSettle;

        /// <summary>
        /// Embedded by value: editing preAndInPro on a copy of Patients never changes the source.
        /// </summary>
        public PreAndInProcessAnalysises preAndInPro;
    }
}
