/*
 * Drives outpatient mobile-payment settlement against the payment center, using the shared
 * Global.pat record as the state that every method reads and writes. The constructor parses the
 * HIS request into Global.pat, the account-use flag and MSettl, and it reports problems only
 * through errMsg, so callers must check errMsg before calling any business method.
 * MobilePaySettlement turns HIS fees into insurance-coded items, uploads them with 6201, keeps the
 * order ID and token that 6201 returns, and then places the order with 6202. The later calls query
 * the order with 6301 through orderParam: confirmation saves a finished settlement to the platform
 * and to HIS, cancellation revokes an unpaid order or refunds a settled one, and the callback
 * returns the order as it is. Every call to the center goes through invokeMP, which returns 0 or
 * -1 and puts the data or the message in out parameters.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Business
{
    /// <summary>
    /// 云端门诊统筹结算（移动支付）：6201费用上传、6202支付下单、6301订单查询、6203退款、6401撤销。
    /// HIS入参：params[0] {admID, recordID, billID, payOrdId(回调时)}；insuAdmObj {payAuthNo, uldLatlnt, psn_no, psn_name,
    /// psn_cert_type, certno, insutype, med_type, mdtrt_cert_type, mdtrt_cert_no, insuplc_admdvs, acct_used_flag,
    /// payOrdId, payToken, onlineYBFalg}。
    /// 订单状态ordStas：1 预结算完成（已上传未支付），6 结算完成，7 已全部退款，8 医保部分已退款，12 已撤销。
    /// </summary>
    public class MobilePay
    {
        /// <summary>
        /// These are the service clients the business methods use: hIS talks to HIS for fees,
        /// diagnoses and the settlement write-back, mIS converts fees and saves or cancels
        /// settlements on the insurance platform, and invoker sends requests to the payment center.
        /// </summary>
        HisIrisServices hIS = new HisIrisServices();
        MIIrisServices mIS = new MIIrisServices();
        InvokeHelper invoker = new InvokeHelper();

        // 结算信息（联网支付标志、支付订单号）
        public Settlements MSettl;

        /// <summary>
        /// The constructor keeps this object because MobilePayCancelSettlement passes the same
        /// params[0] object back to HIS when it cancels.
        /// </summary>
        JObject joParam;            // params[0]
        string acctUsedFlag;        // 个人账户使用标志

        public MobilePay(string inParam, out string errMsg)
        {
            errMsg = "";
            try
            {
                // A parse failure here, or a non-numeric admID at int.Parse below, goes to the
                // catch and leaves the object half filled, with errMsg set.
                JObject joInParam = JObject.Parse(inParam);
                string businessType = JsonHelper.getDestValue(joInParam, "businessType");
                JObject joInsuAdmObj = joInParam["insuAdmObj"] as JObject;
                // Only the first element of params is used. A missing or empty params array, or a
                // first element that is not an object, gives null and stops at the check below.
                joParam = (joInParam["params"] as JArray)?.FirstOrDefault() as JObject;
                if (joInsuAdmObj == null || joParam == null)
                {
                    errMsg = "移动支付入参缺少insuAdmObj或params";
                    return;
                }
                string admID = JsonHelper.getDestValue(joParam, "admID");
                // When admID is empty, Global.pat.adm_Dr keeps whatever value it held before, and
                // the M6 check below then tests that value.
                if (admID != "") Global.pat.adm_Dr = int.Parse(admID);                                   //就诊ID
                Global.pat.recordID = JsonHelper.getDestValue(joParam, "recordID");
                Global.pat.billID = JsonHelper.getDestValue(joParam, "billID");
                Global.pat.payAuthNo = JsonHelper.getDestValue(joInsuAdmObj, "payAuthNo");             //支付授权码
                Global.pat.uldLatlnt = JsonHelper.getDestValue(joInsuAdmObj, "uldLatlnt");             //经纬度
                Global.pat.payToken = JsonHelper.getDestValue(joInsuAdmObj, "payToken");
                Global.pat.payOrdId = JsonHelper.getDestValue(joInsuAdmObj, "payOrdId");               //支付订单号
                // 回调时insuAdmObj只有空的payOrdId，订单号由中心回调内容params[0]带来
                if (Global.pat.payOrdId == "") Global.pat.payOrdId = JsonHelper.getDestValue(joParam, "payOrdId");
                Global.pat.psn_no = JsonHelper.getDestValue(joInsuAdmObj, "psn_no");
                Global.pat.name = JsonHelper.getDestValue(joInsuAdmObj, "psn_name");
                Global.pat.certType = JsonHelper.getDestValue(joInsuAdmObj, "psn_cert_type");
                Global.pat.certNO = JsonHelper.getDestValue(joInsuAdmObj, "certno");
                Global.pat.insuType = JsonHelper.getDestValue(joInsuAdmObj, "insutype");
                Global.pat.medType = JsonHelper.getDestValue(joInsuAdmObj, "med_type");
                Global.pat.mdtrtcertType = JsonHelper.getDestValue(joInsuAdmObj, "mdtrt_cert_type");
                Global.pat.mdtrtcertNO = JsonHelper.getDestValue(joInsuAdmObj, "mdtrt_cert_no");
                Global.pat.insuplc_admdvs = JsonHelper.getDestValue(joInsuAdmObj, "insuplc_admdvs");
                Global.pat.admType = 1;
                // The flag becomes "1" or "0". Only an exact "1" turns on the personal account, so
                // "Y", an empty value or a missing field all send "0" in 6201.
                acctUsedFlag = JsonHelper.getDestValue(joInsuAdmObj, "acct_used_flag") == "1" ? "1" : "0";
                MSettl.payOrdId = Global.pat.payOrdId;
                MSettl.onlineYBFalg = JsonHelper.getDestValue(joInsuAdmObj, "onlineYBFalg");
                // A missing or empty onlineYBFalg defaults to "N", which later limits a refund to
                // the insurance part.
                if (string.IsNullOrEmpty(MSettl.onlineYBFalg)) MSettl.onlineYBFalg = "N";

                // Business type M6 needs the authorisation code, a non-zero visit ID and a person
                // number; any other type needs only payOrdId. These checks run after all fields
                // are filled, so Global.pat is populated even when errMsg is set.
                if (businessType == "M6" && (Global.pat.payAuthNo == "" || Global.pat.adm_Dr == 0 || Global.pat.psn_no == ""))
                    errMsg = "移动支付结算入参缺少payAuthNo、admID或psn_no";
                else if (businessType != "M6" && Global.pat.payOrdId == "")
                    errMsg = "移动支付入参缺少支付订单号payOrdId";
            }
            catch (Exception ex)
            {
                errMsg = "解析移动支付入参异常：" + ex.Message;
            }
        }

        /// <summary>
        /// 调用移动支付中心，成功时joData为解密后的业务数据
        /// </summary>
        int invokeMP(string funNO, JObject joInput, out JObject joData, out string errMsg)
        {
            joData = null;
            // orgCodg is added to the caller's object, so the same JObject must not be passed
            // twice, because a second Add of the same key throws. For this reason orderParam
            // builds a new object on each call.
            joInput.Add("orgCodg", Global.inf.hospitalNO);
            JObject joRtn = invoker.invokeMPService(funNO, joInput);
            // parseMPRtnValue signals failure with a non-zero result; on success its out text is
            // the business-data JSON that is parsed into joData below. An empty failure message
            // falls back to the response's err_msg, and every error starts with the function
            // number, e.g. "6202：...".
            if (JsonHelper.parseMPRtnValue(joRtn, out errMsg) != 0)
            {
                if (errMsg == "") errMsg = JsonHelper.getDestValue(joRtn, "err_msg");
                errMsg = funNO + "：" + errMsg;
                return -1;
            }
            joData = JObject.Parse(errMsg);
            return 0;
        }

        /// <summary>
        /// 订单查询入参
        /// </summary>
        JObject orderParam()
        {
            // The object is built fresh on each call from the current Global.pat, so it picks up
            // the payOrdId and payToken stored after 6201 or taken from the request.
            JObject jo = new JObject();
            jo.Add("payOrdId", Global.pat.payOrdId);
            jo.Add("payToken", Global.pat.payToken);
            jo.Add("idNo", Global.pat.certNO);
            jo.Add("userName", Global.pat.name);
            jo.Add("idType", Global.pat.certType);
            return jo;
        }

        /// <summary>
        /// 移动支付结算：HIS费用转医保目录后6201上传，再以支付授权码6202支付下单
        /// </summary>
        public int MobilePaySettlement(out string outParam)
        {
            try
            {
                // outParam carries each step's JSON result into the next call. On failure it holds
                // that step's error message, which is returned unchanged.
                if (hIS.getHisFee(Global.pat, out outParam) != 0) return -1;
                if (mIS.convertHisFeeWithInsuCode(JObject.Parse(outParam), out outParam) != 0) return -1;
                // Only fee rows whose validFlag is exactly "N" are dropped; rows that have no
                // validFlag are kept.
                JArray jaFee = new JArray(((JArray)JObject.Parse(outParam)["data"]).Where(f => (string)f["validFlag"] != "N"));
                if (jaFee.Count == 0)
                {
                    outParam = "没有需要结算的费用";
                    return -1;
                }
                if (hIS.getPatDiagnoses(Global.pat, out outParam) != 0) return -1;
                JObject joDiag = JObject.Parse(outParam);
                JObject joMdtrt = (JObject)joDiag["mdtrtinfo"];
                // The first diagnosis whose maindiag_flag is "1" is the main one. If there is
                // none, mainDiag is null and diseCodg and diseName carry no value.
                JToken mainDiag = ((JArray)joDiag["diseinfo"]).FirstOrDefault(d => (string)d["maindiag_flag"] == "1");

                JArray jaFeedetail = new JArray();
                // The total is the sum of det_item_fee_sumamt over the kept rows and is sent as
                // medfeeSumamt; e.g. rows of 12.50 and 3.20 give 15.70. A row without that field
                // makes the decimal cast throw, which ends in the catch.
                decimal sumamt = 0;
                foreach (JToken f in jaFee)
                {
                    decimal amt = (decimal)f["det_item_fee_sumamt"];
                    sumamt += amt;
                    JObject fee = new JObject();
                    fee.Add("feedetlSn", f["feedetl_sn"]);
                    // Every detail row uses the HIS bill ID as its charge batch number, the same
                    // value that chrgBchno holds in the 6201 header.
                    fee.Add("chrgBchno", Global.pat.billID);
                    fee.Add("rxno", f["rxno"]);
                    fee.Add("medListCodg", f["med_list_codg"]);
                    fee.Add("medinsListCodg", f["medins_list_codg"]);
                    fee.Add("medinsListName", f["medins_list_name"]);
                    fee.Add("detItemFeeSumamt", amt);
                    fee.Add("cnt", f["cnt"]);
                    fee.Add("pric", f["pric"]);
                    fee.Add("feeOcurTime", f["fee_ocur_time"]);
                    fee.Add("bilgDeptCodg", f["bilg_dept_codg"]);
                    fee.Add("bilgDeptName", f["bilg_dept_name"]);
                    fee.Add("bilgDrCodg", f["bilg_dr_codg"]);
                    fee.Add("bilgDrName", f["bilg_dr_name"]);
                    fee.Add("hospApprFlag", f["hosp_appr_flag"]);
                    jaFeedetail.Add(fee);
                }

                //6201 费用明细上传
                JObject jo6201 = new JObject();
                jo6201.Add("psnNo", Global.pat.psn_no);
                jo6201.Add("insutype", Global.pat.insuType);
                // When the bill ID is empty, the visit ID is used as text instead; e.g. adm_Dr
                // 1024 gives "1024".
                jo6201.Add("medOrgOrd", Global.pat.billID != "" ? Global.pat.billID : Global.pat.adm_Dr.ToString());
                jo6201.Add("chrgBchno", Global.pat.billID);
                jo6201.Add("begntime", joMdtrt["begntime"]);
                jo6201.Add("idNo", Global.pat.certNO);
                jo6201.Add("userName", Global.pat.name);
                jo6201.Add("idType", Global.pat.certType);
                jo6201.Add("insuCode", Global.pat.insuplc_admdvs);
                jo6201.Add("iptOtpNo", joMdtrt["ipt_no"]);
                jo6201.Add("atddrNo", joMdtrt["atddr_no"]);
                jo6201.Add("drName", joMdtrt["chfpdr_name"]);
                jo6201.Add("deptCode", joMdtrt["adm_dept_codg"]);
                jo6201.Add("deptName", joMdtrt["adm_dept_name"]);
                jo6201.Add("medType", Global.pat.medType);
                jo6201.Add("feeType", "01");
                jo6201.Add("medfeeSumamt", sumamt);
                jo6201.Add("acctUsedFlag", acctUsedFlag);
                jo6201.Add("mainCondDscr", joMdtrt["main_cond_dscr"]);
                jo6201.Add("diseCodg", mainDiag?["diag_code"]);
                jo6201.Add("diseName", mainDiag?["diag_name"]);
                jo6201.Add("psnSetlway", "01");
                jo6201.Add("mdtrtCertType", Global.pat.mdtrtcertType);
                jo6201.Add("mdtrtCertNo", Global.pat.mdtrtcertNO);
                jo6201.Add("payAuthNo", Global.pat.payAuthNo);
                jo6201.Add("uldLatlnt", Global.pat.uldLatlnt);
                jo6201.Add("feedetailList", jaFeedetail);
                JObject joOrder;
                if (invokeMP("6201", jo6201, out joOrder, out outParam) != 0) return -1;
                // The order ID and token that 6201 returns replace any that came with the request,
                // and 6202 and every later orderParam call use them.
                Global.pat.payOrdId = (string)joOrder["payOrdId"];
                Global.pat.payToken = (string)joOrder["payToken"];
                MSettl.payOrdId = Global.pat.payOrdId;

                //6202 支付下单
                JObject jo6202 = new JObject();
                jo6202.Add("payAuthNo", Global.pat.payAuthNo);
                jo6202.Add("payOrdId", Global.pat.payOrdId);
                jo6202.Add("payToken", Global.pat.payToken);
                jo6202.Add("orgBizSer", Global.pat.billID);
                JObject joPay;
                if (invokeMP("6202", jo6202, out joPay, out outParam) != 0) return -1;

                JObject joResult = new JObject();
                // These eight fields are copied from the 6202 data. A field that is missing from
                // the response is added with a null value.
                foreach (string name in new[] { "payOrdId", "payToken", "ordStas", "feeSumamt", "fundPay", "psnAcctPay", "ownPayAmt", "hiChrgTime" })
                    joResult.Add(name, joPay[name]);
                outParam = JsonHelper.setIrisReturnValue(0, "移动支付下单成功", joResult).ToString();
                return 0;
            }
            catch (Exception ex)
            {
                outParam = "移动支付结算异常：" + ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 移动支付结算确认：6301查询订单，结算完成后保存云医保平台结算信息并返回HIS
        /// </summary>
        public int MobilePayConfirmSettlement(out string outParam)
        {
            try
            {
                JObject joOrder;
                if (invokeMP("6301", orderParam(), out joOrder, out outParam) != 0) return -1;
                // Only status 6 may be saved. For example, status 1 means the order was uploaded
                // but not yet paid, so the call fails and the message shows that status.
                if ((string)joOrder["ordStas"] != "6")
                {
                    outParam = "移动支付订单" + Global.pat.payOrdId + "未结算完成，订单状态：" + joOrder["ordStas"];
                    return -1;
                }
                JObject joCenterRtn = new JObject();
                // extData is wrapped in the {infcode, output} shape with infcode 0, so the
                // platform save methods receive it as a successful center return.
                joCenterRtn.Add("infcode", 0);
                joCenterRtn.Add("output", joOrder["extData"]);
                JObject joSetlinfo = (JObject)joOrder["extData"]["setlinfo"];
                Global.pat.mdtrtID = (string)joSetlinfo["mdtrt_id"];
                Global.pat.settlID = (string)joSetlinfo["setl_id"];
                Global.pat.psn_no = (string)joSetlinfo["psn_no"];

                // The saves run in order: settlement, then detail, then the HIS write-back. Each
                // failure returns at once, so an earlier save stays in place, and the messages
                // tell how far the process got.
                if (mIS.saveSettlement(joCenterRtn, out outParam) != 0)
                {
                    outParam = "移动支付已结算，但云医保平台保存失败：" + outParam;
                    return -1;
                }
                if (mIS.saveSettlementDetail(joCenterRtn, out outParam) != 0)
                {
                    outParam = "云医保平台保存结算明细失败：" + outParam;
                    return -1;
                }
                if (hIS.returnOutpatSettlementInfo(joOrder, joSetlinfo, out outParam) != 0)
                {
                    outParam = "返回结算信息给HIS失败：" + outParam;
                    return -1;
                }
                // The result object from HIS's reply is used, or an empty object if there is none,
                // and the order ID and the center's setlinfo are then added to it.
                JObject joResult = JObject.Parse(outParam)["result"] as JObject ?? new JObject();
                joResult["payOrdId"] = Global.pat.payOrdId;
                joResult["setlinfo"] = joSetlinfo;
                outParam = JsonHelper.setIrisReturnValue(0, "移动支付结算成功", joResult).ToString();
                return 0;
            }
            catch (Exception ex)
            {
                outParam = "移动支付结算确认异常：" + ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 移动支付取消结算：已结算的订单6203退款（联网支付时连同现金全部退，否则只退医保部分）并取消平台和HIS的结算；
        /// 未支付的订单6401撤销
        /// </summary>
        public int MobilePayCancelSettlement(out string outParam)
        {
            try
            {
                JObject joOrder;
                // The order's current status chooses the branch: status 1 revokes the order with
                // 6401, status 6 refunds it with 6203, and any other status fails.
                if (invokeMP("6301", orderParam(), out joOrder, out outParam) != 0) return -1;
                string ordStas = (string)joOrder["ordStas"];
                // A second fresh orderParam object is needed because the first one already holds
                // orgCodg from the 6301 call.
                JObject jo = orderParam();
                // The refund serial is RF, then the hospital number, then the local time to the
                // millisecond; e.g. hospital H01 at 2024-03-01 09:05:03.120 gives
                // RFH0120240301090503120.
                jo.Add("appRefdSn", "RF" + Global.inf.hospitalNO + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                jo.Add("appRefdTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                jo.Add("payAuthNo", Global.pat.payAuthNo);
                JObject joRtn;
                if (ordStas == "1")
                {
                    if (invokeMP("6401", jo, out joRtn, out outParam) != 0) return -1;
                    outParam = "移动支付订单" + Global.pat.payOrdId + "已撤销";
                    return 0;
                }
                if (ordStas != "6")
                {
                    outParam = "移动支付订单" + Global.pat.payOrdId + "状态为" + ordStas + "，不能退款或撤销";
                    return -1;
                }
                // With onlineYBFalg Y the cash part is refunded too and the type is ALL; otherwise
                // the type is HI and cash is 0. For example, fund 80, account 15 and cash 5 give a
                // total of 100 with Y and 95 otherwise.
                bool all = MSettl.onlineYBFalg == "Y";
                decimal fund = (decimal)joOrder["fundPay"], acct = (decimal)joOrder["psnAcctPay"], cash = all ? (decimal)joOrder["ownPayAmt"] : 0;
                jo.Add("refdType", all ? "ALL" : "HI");
                jo.Add("totlRefdAmt", fund + acct + cash);
                jo.Add("fundRefdAmt", fund);
                jo.Add("psnAcctRefdAmt", acct);
                jo.Add("cashRefdAmt", cash);
                jo.Add("expContent", "");
                if (invokeMP("6203", jo, out joRtn, out outParam) != 0) return -1;

                // The order's hiDocSn and hiRgstSn are stored as the shared settlement and visit
                // IDs before the platform and HIS cancel calls run.
                Global.pat.settlID = (string)joOrder["hiDocSn"];
                Global.pat.mdtrtID = (string)joOrder["hiRgstSn"];
                // The platform cancel uses the trdSn from the 6203 reply. After a successful
                // refund, any later failure is returned with a message saying the money has
                // already been refunded.
                if (mIS.cancleSettlement((string)joRtn["trdSn"], out outParam) != 0)
                {
                    outParam = "移动支付已退款，但云医保平台取消结算失败：" + outParam;
                    return -1;
                }
                if (hIS.cancleSettlementInfo(joParam, out outParam) != 0)
                {
                    outParam = "移动支付已退款，但HIS取消结算失败：" + outParam;
                    return -1;
                }
                outParam = "移动支付订单" + Global.pat.payOrdId + "已退款" + (fund + acct + cash) + "元";
                return 0;
            }
            catch (Exception ex)
            {
                outParam = "移动支付取消结算异常：" + ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 移动支付中心回调：6301查询订单，订单信息原样返回
        /// </summary>
        public int MobilePayCallbackSettlement(out string outParam)
        {
            JObject joOrder;
            // Unlike the other methods, this one has no catch, so an exception from the query or
            // from formatting reaches the caller. A query failure is returned wrapped by
            // setExceptionJson.
            if (invokeMP("6301", orderParam(), out joOrder, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "移动支付订单查询", outParam).ToString();
                return -1;
            }
            outParam = JsonHelper.setIrisReturnValue(0, "移动支付订单查询成功", joOrder).ToString();
            return 0;
        }
    }
}
