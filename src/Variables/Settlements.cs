/*
 * Records one settlement as a value struct: visit and bill identifiers, clearing details, hospital
 * stay data and a breakdown of the payment into fund, account, cash and other parts. Money amounts
 * are decimal, so sums avoid binary rounding, while wltpayAmt and the trace counts stay strings.
 * settlTime is a DateTime, so the yyyyMMddHHmmss pattern in its comment applies only when it is
 * written to or read from text. Admission and discharge times are plain strings.
 */
using System;

namespace DordaVik.Variables
{
    /// <summary>
    /// A default Settlements has every decimal at zero, every int at zero, every string null and
    /// settlTime at DateTime.MinValue.
    /// </summary>
    public struct Settlements
    {
        //结算信息
        public int adm_Dr;

        //就诊ID
        public string mdtrtID;

        //结算ID
        public string settlID;

        //单据编号
        public string billID;

        // 处方编号
        public string recordID;

        //结清类型   1 个人原现金支付  2 个人医保账户支付 3 个人混合支付
        public string clearingType;

        //结清方式         #CommonVariable.ClearingWay_Cash  "1" /"人民币现金"
        public string clearingWay;

        // 结清机构医院名称    #CommonVariable.hospitalName
        public string clearingOrgan;

        private DateTime occurTime;

        // 结算时间            yyyyMMddHHmmss
        public DateTime settlTime;

        //住院次数
        public int hospitalizationsTimes;

        //住院天数
        public int hospitalizationsDays;

        //入院时间
        public string hisAdmTime;

        //出院时间
        public string hisDischargeTime;

        // 非医嘱
        public string ordStas;

        // 总费用
        public decimal sumamt;

        // 个人自费金额
        public decimal ownPayAmount;

        // 超限二次报销金额
        public decimal overLimitAmountmt;

        // 符合政策自费
        public decimal preSelfPayAmount;

        // 基本医疗范围金额
        public decimal inPolicyRangeAmount;

        // 基本医疗实际支付起付线
        public decimal actualPayDeductible;

        // 基本医疗统筹基金支付金额
        public decimal healthInsurancePay;

        // 统筹支付比例
        public decimal healthInsuranceRatio;

        // 公务员补助
        public decimal civilserviceAllowancePay;

        // 企业补充补助
        public decimal enterpriseSupplementPay;

        // 大病保险支付金额
        public decimal seriousIllnessPay;

        // 大额医疗互助补充支付
        public decimal largeExpensesSupplementPay;

        // 医疗救助补充支付
        public decimal medicalAssistPay;

        // 医院部分政策补助
        public decimal hospitalPartAmount;

        // 其他支付
        public decimal otherPay;

        // 基金支付金额
        public decimal fundPaySumamt;

        // 个人支付金额
        public decimal personPaySumamt;

        // 个人账户支付金额
        public decimal accountPaySumamt;

        // 个账支付方式
        public string acctPay;

        // 个人结算方式
        public string dspoWay;

        // 个人结算方式备注
        public string dspoWayRea;

        // 微信支付
        public string wltpayAmt;

        // 现金
        public decimal personCashPay;

        // 账户余额
        public decimal balance;

        // 账户互助金额
        public decimal accountMutualAidAmount;

        // 押金
        public decimal deposit;

        // 确认标志    1  2
        public int confirmFlag;

        // 是否联网支付
        public string onlineYBFalg;

        /// <summary>
        /// payOrdId has the same name and type as the field in Patients.
        /// </summary>
        public string payOrdId;
        /// <summary>
        /// Both trace counts are strings, not integers.
        /// </summary>
        public string minpacunt_drug_trac_cnt;
        public string mcs_trac_cnt;
        /// <summary>
        /// These four decimals are independent fields; nothing in the struct ties them to
        /// fundPaySumamt or the other totals, so any relation is kept by the code that fills them.
        /// </summary>
        public decimal ybAmt;
        public decimal psnAcctAmt;
        public decimal psnCashAmt;
        public decimal hospAmt;
    };
}
