/*
 * Registers the outpatient visit with service 2201 from the input's data block, stores the
 * returned mdtrt_id in Global.pat.mdtrtID, records the patient's insurance info through hBus, and
 * saves the registration through mIS.saveOutpatRegisterInfo with the plain request, the center
 * reply and a plain 2203 visit request. The input itself is returned unchanged, so later steps see
 * the same blocks.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;
using System.Windows.Forms;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.OutPat
{
    class Register : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            #region 开始挂号
            // Deep-cloned so the request objects built below are separate from the input returned
            // at the end.
            JObject regInfo = (JObject)input.DeepClone();
            
            // The data block is parsed twice so the wrapped request sent to the center and the
            // plain copy that is logged and saved are separate objects.
            JObject data = JObject.Parse(JsonHelper.getDestProperty(regInfo, "data"));
            JObject plainData = JObject.Parse(JsonHelper.getDestProperty(regInfo, "data"));
            data = JObject.Parse(JsonHelper.setCenterInpar("2201", data));
            plainData = JObject.Parse(JsonHelper.setCenterInpar_plain("2201", plainData));
            JObject opspRegRequest = new JObject();
            JObject reqToSave = new JObject();
            opspRegRequest.Add("mdtrtinfo", JObject.Parse(JsonHelper.getDestValue(regInfo, "mdtrtinfo")));
            opspRegRequest.Add("diseinfo", JArray.Parse(JsonHelper.getDestValue(regInfo, "diseinfo")));
            JObject rtnCenter = invoker.invokeCenterService("2201", data);
            if (JsonHelper.parseCenterRtnValue(rtnCenter, out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "医保挂号", errMsg).ToString();
                return Exception(-1, "", outParam);
            }
            Global.pat.mdtrtID = JsonHelper.getDestValue(rtnCenter, "output.data.mdtrt_id");
            string patInfo = JsonHelper.getDestValue(regInfo, "patInfo");
            // The center registration has already succeeded here, so on failure the operator
            // chooses: Yes continues, any other answer aborts.
            if (hBus.insertPatCurInsuInfo(patInfo, out outParam) != 0)
            {
                if (DialogResult.Yes != MessageBox.Show(outParam, " 是否继续？ ", MessageBoxButtons.YesNo))
                {
                    outParam = JsonHelper.setExceptionJson(-1, "插入患者本次就诊用的参保信息，请联系管理员！是否继续？", outParam).ToString();
                    return Exception(-1, "", outParam);
                }
            }
            opspRegRequest["mdtrtinfo"]["mdtrt_id"] = Global.pat.mdtrtID;
            reqToSave = JObject.Parse(JsonHelper.setCenterInpar_plain("2203", opspRegRequest));
            opspRegRequest = JObject.Parse(JsonHelper.setCenterInpar("2203", opspRegRequest));
            // The center reply gains validity, registration state and HIS type fields before mIS
            // saves it.
            rtnCenter.Add("validflag", 1);
            rtnCenter.Add("regstate", 1);
            rtnCenter.Add("type", 3);//HIS门诊挂号类型：1挂号/2退号/3门诊
            Global.writeLog(plainData.ToString());
            if (mIS.saveOutpatRegisterInfo(plainData, rtnCenter, reqToSave,out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "中心登记成功但医保平台保存失败，请联系管理员！", errMsg).ToString();
                return Exception(-1, "", outParam);
            }
            #endregion 
            outParam = input.ToString();
            return Success();
        }
    }
}
