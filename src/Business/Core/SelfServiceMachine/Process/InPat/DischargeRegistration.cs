/*
 * Sends the DischargeRegister part of the organized input to the center as 2402, then runs
 * in-process analysis 3102. On success it passes the whole input on, so PreSettlement can read its
 * Settlement part.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.InPat
{
    /// <summary>
    /// 自助机出院登记（2402），之后做事中分析（同 InsuBusiness Z5）；入参原样传给预结算
    /// </summary>
    internal class DischargeRegistration : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            JObject joDischargeReg = (JObject)input["DischargeRegister"];
            JObject jo_2402 = invoker.invokeCenterService("2402", JsonHelper.setCenterInpar("2402", joDischargeReg));
            if (JsonHelper.parseCenterRtnValue(jo_2402, out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "出院登记", errMsg).ToString();
                return Exception(outParam);
            }

            // Scene IPPreSetTrigScen with service 3102 runs only after 2402 has succeeded.
            if (hBus.PreOrInprocessAnalysis("IPPreSetTrigScen", "3102", out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "【3102】医保明细审核事中分析服务调用失败", errMsg).ToString();
                return Exception(outParam);
            }
            outParam = input.ToString();
            return Success();
        }
    }
}
