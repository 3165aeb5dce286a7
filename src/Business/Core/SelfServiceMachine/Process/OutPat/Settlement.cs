/*
 * Performs the final settlement by sending the input as the data of service 2207, then saves the
 * settlement and its details through mIS, hands the returned setlinfo to
 * hIS.returnOutpatSettlementInfo, and lets hBus.returnToFrontEndAfterSettlement build the
 * front-end result, wrapped by setIrisReturnValue with code 0. Each step runs only if the one
 * before returned zero.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.OutPat
{
    class Settlement : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            JObject data = new JObject();
            // Deep-cloned so the object sent to 2207 and later passed to HIS is separate from the
            // caller's input.
            JObject rtnHis = (JObject)input.DeepClone();
            data.Add("data", rtnHis);
            JObject rtnCenter = invoker.invokeCenterService("2207", JsonHelper.setCenterInpar("2207", data));
            if (JsonHelper.parseCenterRtnValue(rtnCenter, out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "结算失败", errMsg).ToString();
                return Exception(-1, "", outParam);
            }
            // Failures from here on happen after the center has settled.
            if (mIS.saveSettlement(rtnCenter, out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "结算成功，但云医保平台保存失败", errMsg).ToString();
                return Exception(-1, "", outParam);
            }

            if (mIS.saveSettlementDetail(rtnCenter, out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "云医保平台保存结算明细失败", errMsg).ToString();
                return Exception(-1, "", outParam);
            }
            //返回his结算信息
            JObject outputSetlinfo = JObject.Parse(JsonHelper.getDestValue(rtnCenter, "output.setlinfo"));
            if (hIS.returnOutpatSettlementInfo(rtnHis, outputSetlinfo, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "返回结算信息给HIS", outParam).ToString();
                return Exception(-1, "", outParam);
            }

            JObject output = JObject.Parse(outParam);

            if (hBus.returnToFrontEndAfterSettlement(rtnCenter, output, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "结算成功，但组织返回结算信息失败", outParam).ToString();
                return Exception(-1, "", outParam);
            }

            outParam = JsonHelper.setIrisReturnValue(0, "结算成功", JObject.Parse(outParam)).ToString();
            return Success();
        }
    }
}
