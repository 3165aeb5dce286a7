/*
 * Uses hBus.checkName to check the name in Global.pat against the HIS record, returning Exception
 * with the error message when it fails and otherwise passing the input JSON on as outParam.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.InPat
{
    internal class VerifyNameConsistency:AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            if (hBus.checkName(Global.pat.name, out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "校验HIS与医保姓名是否一致", errMsg).ToString();
                return Exception(outParam);
            }

            outParam = input.ToString();
            return Success();
        }
    }
}
