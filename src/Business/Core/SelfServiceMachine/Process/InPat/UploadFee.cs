/*
 * Refreshes a patient's inpatient fees with the centre. It first cancels any earlier registration
 * and fee upload, then reads the cloud-platform registration to set the medical and insurance
 * types in Global.pat. It then fetches HIS fees, maps them to insurance codes and uploads them
 * under transaction 2301. A failed query, fetch, conversion or upload returns Exception with JSON
 * from setExceptionJson.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.InPat
{
    internal class UploadFee:AbstractProcess
    {
        /// <summary>
        /// 上传入院费用
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public override CallResult Process(JObject input)
        {
            // The result of the 2405 cancellation is not tested, so the flow goes on whatever it
            // returns.
            cBus.cancleRegister("2405", out errMsg);

            if (mIS.queryRegisterInfo(1, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "查询患者云平台登记信息", outParam).ToString();
                return Exception(outParam);
            }

            JObject jo = JObject.Parse(outParam);

            //入参替换
            Global.pat.medType = JsonHelper.getDestValue(jo, "data.MedicalType");
            Global.pat.insuType = JsonHelper.getDestValue(jo, "data.InsuType");

            // Earlier uploaded and stored fees are cleared before new ones are fetched; as with
            // 2405, these results do not stop the flow.
            cBus.cancleFeeUpload("2302", out errMsg);
            mIS.deleteFee(out errMsg);

            if (hIS.getHisFee(Global.pat, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "获取HIS费用", outParam).ToString();
                return Exception(outParam);
            }

            jo = JObject.Parse(outParam);

            if (mIS.convertHisFeeWithInsuCode(jo, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "转换HIS费用", outParam).ToString();
                return Exception(outParam);
            }

            // The converted fee list is taken from the data key of the conversion result and
            // uploaded with 10 as the second argument.
            JArray jaInParam = JArray.Parse(JsonHelper.getDestValue(JObject.Parse(outParam), "data"));
            if (hBus.uploadFeeToCenter("2301", 10, jaInParam, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "上传费用", outParam).ToString();
                return Exception(outParam);
            }

            outParam = JsonHelper.setIrisReturnValue(0, "住院费用上传成功", null).ToString();
            // On success outParam ends up holding the input JSON, not the upload message.
            outParam = input.ToString();
            return Success();
        }
    }
}
