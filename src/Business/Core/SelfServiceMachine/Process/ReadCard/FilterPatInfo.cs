/*
 * Picks one active insurance record from a card-read response. The record, with the medical type
 * added, goes as selectedInsuInfo before the output node in a deep copy of the input. The step
 * fails when no record qualifies.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.ReadCard
{
    class FilterPatInfo :AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            Global.writeLog(string.Format("patInfo:{0}", input));
            JObject output = JObject.Parse(JsonHelper.getDestValue(input, "output"));
            JObject baseinfo = JObject.Parse(JsonHelper.getDestValue(output, "baseinfo"));
            JArray insuinfo = JArray.Parse(JsonHelper.getDestValue(output, "insuinfo"));

            output["baseinfo"] = baseinfo;
            output["insuinfo"] = insuinfo;

            JObject param = (JObject)input.DeepClone();
            param["output"] = output;

            // An empty idetinfo array is added when the response has none, so later readers of
            // output find the key.
            if (output["idetinfo"] == null)  output["idetinfo"] = new JArray();//add need data

            JArray allInsus = JArray.Parse(JsonHelper.getDestValue(output, "insuinfo"));//all insus
           
            JObject resultInfo = new JObject();
            // Only records with psn_insu_stas "1" and insutype 310 or 390 qualify. The loop does
            // not stop at a match, so the last qualifying record wins: records 310 then 390 give
            // 390.
            foreach (JObject insuItem in allInsus)
            {
                if (insuItem["psn_insu_stas"].ToString() != "1")
                {
                    continue;
                }

                //1301自助机取 310职工医保、390城乡居民
                if (insuItem["insutype"].ToString() =="310" || insuItem["insutype"].ToString() == "390")
                {
                    resultInfo = insuItem;
                }
            }
            // resultInfo stays an empty object when nothing qualified, so zero properties means no
            // usable insurance.
            if (resultInfo.Count == 0)
            {
                outParam = "未获取到有效的参保信息，请到人工窗口办理相关业务！";
                return Exception(-1, "", outParam);
            }
            // med_type goes into the copy parsed from the insuinfo string, not into the array held
            // inside output.
            resultInfo.Add("med_type", Global.pat.medType);
            param.Property("output").AddBeforeSelf(new JProperty("selectedInsuInfo", resultInfo));
            param.Property("output").AddBeforeSelf(new JProperty("selectedIdInfo", new JObject()));
            outParam = param.ToString();            
            return Success();
        }
        
    }
}
