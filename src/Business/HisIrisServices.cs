/*
 * Wraps each HIS call made through InvokeHelper.invokeHISService. A request starts from the visit
 * keys admID, psn_no and mdtrt_id, may be extended with bill or settlement data, and is sent with
 * a service code; the reply is then checked by JsonHelper.parseIrisRtnValue. Most methods take the
 * visit from Global.pat, so it must hold the current patient before they are called;
 * getPatDiagnoses and getHisFee take the patient as a parameter instead. Some methods return the
 * whole HIS reply and others only its result node. sumInsuRtnSettlInfo makes no call and only
 * checks that settlement amounts add up.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;

namespace DordaVik.Business
{
    /// <summary>
    /// HIS服务：通过Iris调用HIS（患者、诊断、费用，登记与结算的HIS端处理）。
    /// 入参 JsonHelper.setIrisInpar(code, params)，返回 {errorCode, errorMessage, result}。
    /// 成功返回0，outParam为调用方要读的JSON；失败返回-1，outParam为错误信息。
    /// </summary>
    public class HisIrisServices
    {
        #region HIS服务代码
        /// <summary>
        /// Service codes passed to invokeHis, one for each HIS operation.
        /// </summary>
        const string HIS_PAT_BASE_INFO = "05020001";          // 获取HIS患者基本信息
        const string HIS_PAT_DIAGNOSES = "05020002";          // 获取患者诊断及就诊信息
        const string HIS_FEE = "05020003";                    // 获取HIS费用明细
        const string HIS_PRE_ANALYSIS = "05020004";           // 获取事前事中分析的患者、就诊、诊断、医嘱信息
        const string HIS_RETURN_REGISTER = "05020005";        // 医保登记信息返回HIS
        const string HIS_CANCEL_REGISTER = "05020006";        // HIS取消医保登记
        const string HIS_OP_PRE_SETTLEMENT = "05020007";      // 门诊预结算信息返回HIS
        const string HIS_IP_PRE_SETTLEMENT = "05020008";      // 住院预结算信息返回HIS
        const string HIS_OP_SETTLEMENT = "05020009";          // 门诊结算信息返回HIS
        const string HIS_IP_SETTLEMENT = "05020010";          // 住院结算信息返回HIS
        const string HIS_CANCEL_SETTLEMENT = "05020011";      // HIS取消医保结算
        #endregion

        /// <summary>
        /// One InvokeHelper per instance, shared by every HIS call this class makes.
        /// </summary>
        InvokeHelper invoker = new InvokeHelper();

        /// <summary>
        /// 调用HIS服务，成功时joRtn为HIS返回值
        /// </summary>
        int invokeHis(string code, string serviceDesc, JObject joParam, out JObject joRtn, out string errMsg)
        {
            // Exceptions from the invoker are not caught here, unlike MIIrisServices.invokeInsu,
            // so they reach the caller of the public method.
            joRtn = invoker.invokeHISService(JsonHelper.setIrisInpar(code, joParam).ToString(), serviceDesc);
            // A non-zero result means HIS reported an error; errMsg then gets the service
            // description as a prefix, e.g. "获取HIS费用明细：" followed by the HIS message, and callers
            // return it as outParam.
            if (JsonHelper.parseIrisRtnValue(joRtn, out errMsg) != 0)
            {
                errMsg = serviceDesc + "：" + errMsg;
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// 当前就诊的入参（admID取自Global.pat）
        /// </summary>
        JObject admParam(Patients pat)
        {
            // Every HIS request starts from these three keys; callers then add fields or overwrite
            // them.
            JObject jo = new JObject();
            jo.Add("admID", pat.adm_Dr);
            jo.Add("psn_no", pat.psn_no);
            jo.Add("mdtrt_id", pat.mdtrtID);
            return jo;
        }

        /// <summary>
        /// 获取HIS患者基本信息，outParam为HIS返回值（result.patName …）
        /// </summary>
        public int GetHisPatBaseInfo(out string outParam)
        {
            JObject joRtn;
            // The visit comes from Global.pat rather than a parameter, so the current patient must
            // already be set.
            if (invokeHis(HIS_PAT_BASE_INFO, "获取HIS患者基本信息", admParam(Global.pat), out joRtn, out outParam) != 0) return -1;
            // The whole HIS reply (errorCode, errorMessage, result) is returned, so callers read
            // result.patName themselves.
            outParam = joRtn.ToString();
            return 0;
        }

        /// <summary>
        /// 获取患者诊断及就诊信息，outParam为 {diseinfo:[…], mdtrtinfo:{…}}
        /// </summary>
        public int getPatDiagnoses(Patients pat, out string outParam)
        {
            JObject joRtn;
            if (invokeHis(HIS_PAT_DIAGNOSES, "获取患者诊断信息", admParam(pat), out joRtn, out outParam) != 0) return -1;
            // Only the result node is returned here, unlike GetHisPatBaseInfo, which returns the
            // whole reply.
            outParam = JsonHelper.getDestValue(joRtn, "result");
            return 0;
        }

        /// <summary>
        /// 获取HIS费用明细，outParam为 {data:[费用行]}。
        /// 费用行字段（与 MIIrisServices.convertHisFeeWithInsuCode 约定）：admID, psn_no, feedetl_sn（HIS明细流水号）,
        /// drord_no（处方/医嘱号）, medins_list_codg / medins_list_name（HIS项目编码/名称，按它对照医保目录）, spec,
        /// cnt, pric, det_item_fee_sumamt（= cnt*pric）, fee_ocur_time, bilg_dept_codg, bilg_dept_name, bilg_dr_codg, bilg_dr_name
        /// </summary>
        public int getHisFee(Patients pat, out string outParam)
        {
            JObject joParam = admParam(pat);
            // billID is added on top of the visit keys for the fee query.
            joParam.Add("billID", pat.billID);
            JObject joRtn;
            if (invokeHis(HIS_FEE, "获取HIS费用明细", joParam, out joRtn, out outParam) != 0) return -1;
            // The result node is the {data:[…]} shape that convertHisFeeWithInsuCode reads.
            outParam = JsonHelper.getDestValue(joRtn, "result");
            return 0;
        }

        /// <summary>
        /// 获取事前事中分析的HIS患者信息，outParam为HIS返回值（result.patient_dtos …），传给PreAndInProcessAnalysis
        /// </summary>
        public int PreAnalysis(out string outParam)
        {
            JObject joRtn;
            if (invokeHis(HIS_PRE_ANALYSIS, "获取事前事中分析患者信息", admParam(Global.pat), out joRtn, out outParam) != 0) return -1;
            outParam = joRtn.ToString();
            return 0;
        }

        /// <summary>
        /// 3101/3102入参：type "1" 事前（门诊登记场景），"2" 事中（门诊预结算场景）
        /// </summary>
        public int GetInsuPatInfo(string type, Patients pat, out string outParam)
        {
            // The try turns any exception from parsing the HIS reply or building the 3101 input
            // into -1, with the message in outParam.
            try
            {
                // PreAnalysis reads the visit from Global.pat, while the trigger scenario and the
                // 3101 input below come from pat.
                if (PreAnalysis(out outParam) != 0) return -1;
                // The full HIS reply is handed to PreAndInProcessAnalysis; outParam is then reused
                // for each following step's output or error.
                PreAndInProcessAnalysis analysis = new PreAndInProcessAnalysis(outParam);
                if (analysis.setPatientByHisBaseInfo(out outParam) != 0) return -1;
                // type "1" selects the outpatient registration scenario; any other value, not only
                // "2", selects the pre-settlement scenario.
                string trigScen = type == "1" ? pat.preAndInPro.OPRegTrigScen : pat.preAndInPro.OPPreSetTrigScen;
                JObject joInpar;
                if (analysis.Get3101Inpar(trigScen, pat, out joInpar, out outParam) != 0) return -1;
                // On success, outParam is the 3101 input itself, not a HIS reply.
                outParam = joInpar.ToString();
                return 0;
            }
            catch (Exception ex)
            {
                outParam = "获取事前事中分析入参异常：" + ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 住院登记信息返回HIS：joRegPlain为2401入参报文，joCenterRtn为2401中心返回值
        /// </summary>
        public int returnRegisterInfo(JObject joRegPlain, JObject joCenterRtn, out string outParam)
        {
            JObject joParam = admParam(Global.pat);
            // The indexer is used instead of Add because admParam already holds mdtrt_id, and
            // JObject.Add throws on an existing key; the ID from the 2401 center reply replaces
            // the one from Global.pat.
            joParam["mdtrt_id"] = JsonHelper.getDestValue(joCenterRtn, "output.result.mdtrt_id");
            // These fields are read from the 2401 request under input.mdtrtinfo.
            joParam.Add("insutype", JsonHelper.getDestValue(joRegPlain, "input.mdtrtinfo.insutype"));
            joParam.Add("med_type", JsonHelper.getDestValue(joRegPlain, "input.mdtrtinfo.med_type"));
            joParam.Add("begntime", JsonHelper.getDestValue(joRegPlain, "input.mdtrtinfo.begntime"));
            joParam.Add("insuplc_admdvs", JsonHelper.getDestValue(joRegPlain, "input.mdtrtinfo.insuplc_admdvs"));
            joParam.Add("dise_codg", JsonHelper.getDestValue(joRegPlain, "input.mdtrtinfo.dise_codg"));
            joParam.Add("dise_name", JsonHelper.getDestValue(joRegPlain, "input.mdtrtinfo.dise_name"));
            // type is read from the top level of the center reply, not from output.
            joParam.Add("type", JsonHelper.getDestValue(joCenterRtn, "type"));
            JObject joRtn;
            if (invokeHis(HIS_RETURN_REGISTER, "医保登记信息返回HIS", joParam, out joRtn, out outParam) != 0) return -1;
            outParam = joRtn.ToString();
            return 0;
        }

        /// <summary>
        /// HIS取消医保登记
        /// </summary>
        public int cancleRegister(out string outParam)
        {
            // Only the visit keys from Global.pat are sent; nothing identifies a particular
            // registration beyond them.
            JObject joRtn;
            if (invokeHis(HIS_CANCEL_REGISTER, "HIS取消医保登记", admParam(Global.pat), out joRtn, out outParam) != 0) return -1;
            outParam = joRtn.ToString();
            return 0;
        }

        /// <summary>
        /// 结算类入参：就诊 + 医保返回的setlinfo
        /// </summary>
        JObject setlParam(JObject joSetlinfo)
        {
            // Shared base for the four settlement callbacks: the visit keys, the bill and record
            // IDs from Global.pat, and the setlinfo returned by the center.
            JObject joParam = admParam(Global.pat);
            joParam.Add("billID", Global.pat.billID);
            joParam.Add("recordID", Global.pat.recordID);
            joParam.Add("setlinfo", joSetlinfo);
            return joParam;
        }

        /// <summary>
        /// 门诊预结算信息返回HIS：joSettlement为2206入参，joSetlinfo为2206返回的setlinfo
        /// </summary>
        public int preSettlement(JObject joSettlement, JObject joSetlinfo, out string outParam)
        {
            JObject joParam = setlParam(joSetlinfo);
            // The 2206 request is nested as settlement next to setlinfo.
            joParam.Add("settlement", joSettlement);
            JObject joRtn;
            if (invokeHis(HIS_OP_PRE_SETTLEMENT, "门诊预结算信息返回HIS", joParam, out joRtn, out outParam) != 0) return -1;
            outParam = joRtn.ToString();
            return 0;
        }

        /// <summary>
        /// 住院预结算信息返回HIS：joInpar为{admID, recordID, billID}，joSetlinfo为2303返回的setlinfo
        /// </summary>
        public int preSettlementInfo(JObject joInpar, JObject joSetlinfo, out string outParam)
        {
            JObject joParam = setlParam(joSetlinfo);
            // Merge lets joInpar's admID, recordID and billID replace the values setlParam took
            // from Global.pat, and adds any other fields joInpar carries.
            joParam.Merge(joInpar);
            JObject joRtn;
            if (invokeHis(HIS_IP_PRE_SETTLEMENT, "住院预结算信息返回HIS", joParam, out joRtn, out outParam) != 0) return -1;
            outParam = joRtn.ToString();
            return 0;
        }

        /// <summary>
        /// 门诊结算信息返回HIS，outParam为HIS返回值（result交给returnToFrontEndAfterSettlement）
        /// </summary>
        public int returnOutpatSettlementInfo(JObject joSettlement, JObject joSetlinfo, out string outParam)
        {
            // Same request layout as preSettlement, but sent with the final outpatient settlement
            // code.
            JObject joParam = setlParam(joSetlinfo);
            joParam.Add("settlement", joSettlement);
            JObject joRtn;
            if (invokeHis(HIS_OP_SETTLEMENT, "门诊结算信息返回HIS", joParam, out joRtn, out outParam) != 0) return -1;
            outParam = joRtn.ToString();
            return 0;
        }

        /// <summary>
        /// 住院结算信息返回HIS：joParam为HIS入参params[0]，outParam为HIS返回值（含result）
        /// </summary>
        public int returnInpatSettlementInfo(JObject joParam, JObject joSetlinfo, out string outParam)
        {
            JObject joHisParam = setlParam(joSetlinfo);
            // The caller's params[0] is nested under hisParam rather than merged into the top
            // level.
            joHisParam.Add("hisParam", joParam);
            JObject joRtn;
            if (invokeHis(HIS_IP_SETTLEMENT, "住院结算信息返回HIS", joHisParam, out joRtn, out outParam) != 0) return -1;
            outParam = joRtn.ToString();
            return 0;
        }

        /// <summary>
        /// HIS取消医保结算：joParam为HIS入参params[0]，结算ID取自Global.pat.settlID
        /// </summary>
        public int cancleSettlementInfo(JObject joParam, out string outParam)
        {
            JObject joHisParam = admParam(Global.pat);
            // The settlement to cancel is Global.pat.settlID, so it must be set before this call.
            joHisParam.Add("setl_id", Global.pat.settlID);
            joHisParam.Add("billID", Global.pat.billID);
            joHisParam.Add("hisParam", joParam);
            JObject joRtn;
            if (invokeHis(HIS_CANCEL_SETTLEMENT, "HIS取消医保结算", joHisParam, out joRtn, out outParam) != 0) return -1;
            outParam = joRtn.ToString();
            return 0;
        }

        /// <summary>
        /// 勾稽关系校验：医疗费总额 = 基金支付总额 + 个人负担总额，个人负担总额 = 个人账户支出 + 个人现金支出
        /// </summary>
        public int sumInsuRtnSettlInfo(JObject joSetlinfo, out JObject joSum, out string errMsg)
        {
            // joSum and errMsg are assigned first so both out values are defined on every return;
            // joSum keeps whatever amounts were added before a failure.
            joSum = new JObject();
            errMsg = "";
            try
            {
                // The checks below index amt by position, so amt[0] to amt[4] follow this order
                // exactly.
                string[] names = { "medfee_sumamt", "fund_pay_sumamt", "psn_part_amt", "acct_pay", "psn_cash_pay" };
                decimal[] amt = new decimal[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    string value = JsonHelper.getDestValue(joSetlinfo, names[i]);
                    // A missing or non-numeric field fails at once, and the message names the
                    // field and its raw value.
                    if (!decimal.TryParse(value, out amt[i]))
                    {
                        errMsg = "结算信息中" + names[i] + "(" + value + ")不是有效金额";
                        return -1;
                    }
                    // Amounts are rounded to two places before comparing; decimal Math.Round
                    // defaults to banker's rounding, so 10.005 becomes 10.00 and 10.015 becomes
                    // 10.02.
                    amt[i] = Math.Round(amt[i], 2);
                    joSum.Add(names[i], amt[i]);
                }
                joSum.Add("fund_psn_sumamt", amt[1] + amt[2]);                 // 基金支付 + 个人负担
                joSum.Add("acct_cash_sumamt", amt[3] + amt[4]);                // 个人账户 + 个人现金
                // Example: medfee 100.00, fund 60.00, personal part 40.00, account 15.00 and cash
                // 25.00 give fund_psn_sumamt 100.00 and acct_cash_sumamt 40.00, so both checks
                // pass and 0 is returned; with fund 59.99 this first check fails.
                if (amt[0] != amt[1] + amt[2])
                {
                    errMsg = "医疗费总额(" + amt[0] + ")不等于基金支付总额(" + amt[1] + ")与个人负担总额(" + amt[2] + ")之和";
                    return -1;
                }
                // Second identity: the personal part must equal account payment plus cash payment.
                if (amt[2] != amt[3] + amt[4])
                {
                    errMsg = "个人负担总额(" + amt[2] + ")不等于个人账户支出(" + amt[3] + ")与个人现金支出(" + amt[4] + ")之和";
                    return -1;
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Any unexpected exception during the checks is returned as -1 with this prefix.
                errMsg = "勾稽关系校验异常：" + ex.Message;
                return -1;
            }
        }
    }
}
