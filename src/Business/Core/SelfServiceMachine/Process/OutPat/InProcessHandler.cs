/*
 * Runs the in-process insurance detail analysis (center transaction 3102) in an outpatient flow.
 * When analysis is enabled for the current event, it gets the parameters from hIS for Global.pat
 * and calls the center. If the center reports findings, it shows a review dialog that the operator
 * must confirm. On success the input is passed on unchanged.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Forms;
using DordaVik.Helper;
using DordaVik.Variables;
using System;
using System.Windows.Forms;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.OutPat
{
    class InProcessHandler : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            // Analysis runs only when it is enabled for the current event; either way the input is
            // passed through unchanged.
            if (Global.curEvt.ext.isOpenAnalysis)
            {
                // A nonzero return means the parameters could not be built; the text hIS left in
                // outParam becomes the detail of the failure JSON.
                if (hIS.GetInsuPatInfo("2", Global.pat, out outParam) != 0)
                {
                    outParam = JsonHelper.setExceptionJson(-1, "获取3102医保明细审核事中分析服务入参失败：", outParam).ToString();
                    return Exception(-1, "", outParam);
                }
                JObject tempjson = new JObject();
                tempjson = JObject.Parse(outParam);
                // Line breaks are stripped from the serialized parameters before they are wrapped
                // into the 3102 request.
                var rtnCenter = invoker.invokeCenterService("3102", JsonHelper.setCenterInpar("3102", tempjson.ToString().Replace("\r\n", "")));
                if (JsonHelper.parseCenterRtnValue(rtnCenter, out errMsg) != 0)
                {
                    outParam = JsonHelper.setExceptionJson(-1, "【3102】医保明细审核事中分析服务调用失败：", errMsg).ToString();
                    return Exception(-1, "", outParam);
                }

                JArray result = JArray.Parse(JsonHelper.getDestValue(rtnCenter, "output.result"));
                // An empty output.result array means no findings, so no dialog is shown and the
                // flow continues.
                if (result.HasValues)
                {
                    PreAndInProcessAnalysisForm preAndIn = new PreAndInProcessAnalysisForm(rtnCenter);
                    DialogResult answer = preAndIn.ShowDialog();
                    preAndIn.Dispose();
                    // Any result other than OK, including closing the dialog, stops the flow with
                    // an error.
                    if (answer != DialogResult.OK)
                    {
                        errMsg = "事前事中审核不通过，操作员取消!";
                        outParam = JsonHelper.setExceptionJson(-1, "【3102】医保明细审核事中分析服务调用失败：", errMsg).ToString();
                        return Exception(-1, "", outParam);
                    }
                }
                outParam = input.ToString();
            }
            else
            {
                outParam = input.ToString();
            }
            return Success();
        }
    }
}
