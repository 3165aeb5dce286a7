/*
 * Cancels an inpatient registration in three places, in order: center 2404, then the insurance
 * platform, then HIS. Before that it loads the patient into Global.pat and reads the insurance
 * type from the platform registration. Each later stage runs only if the one before it succeeded,
 * was judged absent, or was overridden by the operator. On success it also deletes the platform
 * fee records.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System.Windows.Forms;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.InPat
{
    /// <summary>
    /// 自助机住院登记撤销：中心（2404）、医保平台、HIS依次撤销（同 InsuBusiness Z2C）
    /// </summary>
    internal class CancelAdmissionRegistration : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            // GetSelfServiceMachineInfo 不处理 IPInRegCancel，患者信息按 Z2C 从入参获取
            hBus.GetRegPatInfo("Z2C", input, out Global.pat);

            if (mIS.queryRegisterInfo(1, out outParam) != 0)             // 1：住院
            {
                outParam = JsonHelper.setExceptionJson(-1, "查询患者云平台登记信息", outParam).ToString();
                return Exception(outParam);
            }
            // The insurance type comes from the platform registration found above. A failed
            // queryRegisterInfo stops the cancel before any center call.
            Global.pat.insuType = JsonHelper.getDestValue(JObject.Parse(outParam), "data.InsuType");
            if (Global.pat.insuType == "410")     // 工伤
            {
                Global.pat.isWorkInjury = true;
            }

            if (cBus.cancleRegister("2404", out outParam) != 0)         // 住院登记撤销
            {
                // 中心无有效登记时直接撤销平台和HIS登记，其余失败由操作员决定是否强制撤销
                if (outParam.IndexOf("不存在有效的就诊登记信息") < 0
                    && DialogResult.Yes != MessageBox.Show("医保中心提示：" + outParam + "，是否强制撤销HIS医保登记信息？", "提示", MessageBoxButtons.YesNo))
                {
                    outParam = JsonHelper.setExceptionJson(-1, "中心取消登记失败，", outParam).ToString();
                    return Exception(outParam);
                }
            }

            // The platform and HIS cancels also run when the center had no valid registration or
            // the operator forced the cancel.
            if (mIS.cancleRegister(1, out outParam) != 0)               // 1表示住院取消登记
            {
                outParam = JsonHelper.setExceptionJson(-1, "中心取消登记成功，但云医保平台取消失败，", outParam).ToString();
                return Exception(outParam);
            }

            if (hIS.cancleRegister(out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "中心和云医保平台取消登记成功，但HIS取消失败，", outParam).ToString();
                return Exception(outParam);
            }

            // The return value of deleteFee is not used, so the step reports success whatever
            // deleteFee returns.
            mIS.deleteFee(out errMsg);
            outParam = JsonHelper.setIrisReturnValue(0, "取消医保登记成功", null).ToString();
            return Success();
        }
    }
}
