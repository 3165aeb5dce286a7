/*
 * Checks the patient's name through hBus.checkName and only then shows the registration form; on
 * success outParam keeps what showOutPatRegisterForm wrote, and either failure returns
 * Exception(-1).
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using System;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.OutPat
{
    class ShowOutPatRegisterForm : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            string errMsg;
            if (hBus.checkName(Variables.Global.pat.name, out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "校验HIS与医保姓名是否一致", errMsg).ToString();
                return Exception(-1, "", outParam);
            }
            if (hBus.showOutPatRegisterForm(out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "显示登记面板", outParam).ToString();
                return Exception(-1, "", outParam);
            }
            return Success();
        }
    }
}
