/*
 * Uploads the input's visit and diagnosis blocks to service 2203 with the current
 * Global.pat.mdtrtID and returns the input unchanged.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;
using System.Collections.Generic;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.OutPat
{
    class UploadAdmInfo : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            JObject rtnHis = (JObject)input.DeepClone();
            rtnHis.Remove("data");
            rtnHis.Remove("settlement");
            rtnHis.Remove("patInfo");
            string errMsg;
            JObject inputData = new JObject();
            JObject data = new JObject();
            // Only mdtrtinfo and diseinfo are sent; they are reparsed from text, so the edits
            // below do not touch the input returned at the end.
            inputData.Add("mdtrtinfo", JObject.Parse(JsonHelper.getDestValue(input, "mdtrtinfo")));
            inputData.Add("diseinfo", JArray.Parse(JsonHelper.getDestValue(input, "diseinfo")));
            inputData["mdtrtinfo"]["mdtrt_id"] = Global.pat.mdtrtID;
            // Outside the SettlementOP operation med_type is forced to "11", replacing the block's
            // value; in SettlementOP the block's own med_type is sent.
            if (!Global.operationType.Equals("SettlementOP"))
            {
                inputData["mdtrtinfo"]["med_type"] = "11";
            }

            JObject rtnCenter = invoker.invokeCenterService("2203", JsonHelper.setCenterInpar("2203", inputData));
            if (JsonHelper.parseCenterRtnValue(rtnCenter, out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "门诊就诊信息上传", errMsg).ToString();
                return Exception(-1, "", outParam);
            }
            outParam = input.ToString();
            return Success();
        }
    }
}
