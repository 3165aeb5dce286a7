/*
 * Sends the Settlement body to the center as 2304, then saves the result on the insurance
 * platform, returns the settlement info to HIS and builds the front-end reply. A center failure
 * triggers a 2405 discharge cancel. Failures after the center has settled stop the chain with an
 * exception JSON, except the detail save, which only writes a log.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.InPat
{
    /// <summary>
    /// 自助机住院结算（2304），保存到医保平台并返回HIS（同 InsuBusiness Z5）
    /// </summary>
    internal class Settlement : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            JObject jo_2303 = (JObject)input["Settlement"];
            // The body is edited in place, so the certificate number in input is replaced with the
            // current Global.pat value before sending.
            jo_2303["mdtrt_cert_no"] = Global.pat.mdtrtcertNO;
            JObject jo_2303D = new JObject();
            jo_2303D.Add("data", jo_2303);
            JObject jo_2304 = invoker.invokeCenterService("2304", JsonHelper.setCenterInpar("2304", jo_2303D));
            if (JsonHelper.parseCenterRtnValue(jo_2304, out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "结算失败", errMsg).ToString();
                // The cancel writes its result into errMsg and that result is not used. outParam
                // already holds the settlement error.
                cBus.cancleRegister("2405", out errMsg);                                   // 结算失败时撤销出院登记
                return Exception(outParam);
            }

            // admType 2 is set again right before the platform save.
            Global.pat.admType = 2;
            if (mIS.saveSettlement(jo_2304, out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "结算成功，但云医保平台保存失败", errMsg).ToString();
                return Exception(outParam);
            }
            // 中心已结算，明细保存失败只记日志，继续返回HIS
            if (mIS.saveSettlementDetail(jo_2304, out errMsg) != 0)
            {
                Global.writeLog(JsonHelper.setExceptionJson(-1, "云医保平台保存结算明细失败", errMsg).ToString());
            }

            JObject joParam = new JObject();
            joParam.Add("admID", Global.pat.adm_Dr);
            joParam.Add("recordID", Global.pat.recordID);
            joParam.Add("billID", Global.pat.billID);
            JObject joSetlInfo = JObject.Parse(JsonHelper.getDestValue(jo_2304, "output.setlinfo"));
            if (hIS.returnInpatSettlementInfo(joParam, joSetlInfo, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "返回结算信息给HIS", outParam).ToString();
                return Exception(outParam);
            }
            // The HIS reply in outParam is parsed and handed in, and outParam is then reused for
            // the built reply. That reply is wrapped once more with code 0 and a message below.
            if (hBus.returnToFrontEndAfterSettlement(jo_2304, JObject.Parse(outParam), out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "结算成功，但组织返回结算信息失败", outParam).ToString();
                return Exception(outParam);
            }
            outParam = JsonHelper.setIrisReturnValue(0, "结算成功", JObject.Parse(outParam)).ToString();
            return Success();
        }
    }
}
