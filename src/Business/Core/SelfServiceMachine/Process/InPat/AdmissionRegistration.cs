/*
 * Registers an inpatient admission with the center using the 2401 body built by
 * GetAdmissionRequirements. It then records the admission, in order, in the patient insurance
 * store, on the insurance platform and in HIS. The patInfo card data is split off first because it
 * is not part of the center message. Any failure after the center call, other than an
 * operator-approved card save failure, stops the chain and leaves an exception JSON in outParam.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System.Windows.Forms;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.InPat
{
    /// <summary>
    /// 自助机入院登记（2401），并保存到医保平台和HIS（同 InsuBusiness Z2）
    /// </summary>
    internal class AdmissionRegistration : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            // The step works on a deep copy, so removing patInfo leaves the caller's input
            // unchanged.
            JObject regInfo = (JObject)input.DeepClone();
            JObject patInfo = (JObject)regInfo["patInfo"];
            regInfo.Remove("patInfo");

            // The same body is wrapped twice. The plain form goes to the platform and HIS saves,
            // and the setCenterInpar form is sent to the center and to both audit saves.
            JObject richuInpar = JObject.Parse(JsonHelper.setCenterInpar_plain("2401", regInfo));
            JObject richuPlatformInpar = JObject.Parse(JsonHelper.setCenterInpar("2401", regInfo));
            JObject jo = invoker.invokeCenterService("2401", richuPlatformInpar);                  // 入院登记
            if (JsonHelper.parseCenterRtnValue(jo, out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "入院登记", errMsg).ToString();
                return Exception(outParam);
            }
            // Three flags, each set to 1, are added to the center reply before
            // saveInpatRegisterInfo and returnRegisterInfo receive it.
            jo.Add("validflag", 1);
            jo.Add("regstate", 1);
            jo.Add("type", 1);
            // This is stored globally because later center calls, such as the cancels in
            // CenterBusiness, read Global.pat.mdtrtID.
            Global.pat.mdtrtID = JsonHelper.getDestValue(jo, "output.result.mdtrt_id");          // 登记流水号

            // A failed card-data save shows a Yes/No box. Yes continues the registration, and No
            // stops it with an exception.
            if (hBus.insertPatCurInsuInfo(patInfo.ToString(), out outParam) != 0)
            {
                if (DialogResult.Yes != MessageBox.Show(outParam, " 是否继续？ ", MessageBoxButtons.YesNo))
                {
                    outParam = JsonHelper.setExceptionJson(-1, "插入患者本次就诊用的参保信息，请联系管理员！", outParam).ToString();
                    return Exception(outParam);
                }
            }

            // 以下保存失败时中心登记已存在
            if (mIS.saveInpatRegisterInfo(richuInpar, jo, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "云平台保存登记信息", outParam).ToString();
                return Exception(outParam);
            }

            JObject joArrangement = new JObject();
            joArrangement.Add("output", patInfo["output"]);
            if (mIS.saveMIPatFullInsuInfo(joArrangement, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "云平台保存登记全量信息失败", outParam).ToString();
                return Exception(outParam);
            }

            // The two saveDischargeAudit calls differ only in their second argument, 2 and then 3,
            // and in the body they send.
            if (mIS.saveDischargeAudit(3, 2, 0, richuPlatformInpar, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "云平台保存费用核查入院登记信息", outParam).ToString();
                return Exception(outParam);
            }
            // 默认出院费用核查信息
            JObject virtualLetBackClone = (JObject)richuPlatformInpar.DeepClone();
            // The discharge copy presets settlement way 01, account use 1 and mid-settlement 0.
            // These are the same values OrganizeIPPatientInparam later sends for settlement.
            virtualLetBackClone["input"]["mdtrtinfo"]["psn_setlway"] = "01";
            virtualLetBackClone["input"]["mdtrtinfo"]["acct_used_flag"] = "1";
            virtualLetBackClone["input"]["mdtrtinfo"]["mid_setl_flag"] = "0";
            if (mIS.saveDischargeAudit(3, 3, 0, virtualLetBackClone, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "云平台保存费用核查出院登记信息(默认)", outParam).ToString();
                return Exception(outParam);
            }

            if (hIS.returnRegisterInfo(richuInpar, jo, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "HIS平台保存登记信息", outParam).ToString();
                return Exception(outParam);
            }

            // Success is called without an argument so that this reply text stays in outParam.
            outParam = JsonHelper.setIrisReturnValue(0, "登记成功", null).ToString();
            return Success();
        }
    }
}
