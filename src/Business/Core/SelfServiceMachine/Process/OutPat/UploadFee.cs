/*
 * Uploads fees through hBus.uploadFee for service 2204 and returns the input unchanged; a nonzero
 * result is wrapped as a 费用上传 (fee upload) exception.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using System;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.OutPat
{
    class UploadFee : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            if (hBus.uploadFee("2204", 50,out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "费用上传", outParam).ToString();
                return Exception(-1, "", outParam);
            }
            outParam = input.ToString();
            return Success();
        }
    }
}
