/*
 * Runs the pre-event review of service 3101 only when Global.curEvt.ext.isOpenAnalysis is true: it
 * builds the request from hIS.GetInsuPatInfo, calls the center, and if the reply lists findings
 * shows them in a modal form the operator must accept. A failed request build, a failed call or a
 * declined dialog returns Exception(-1).
 */
using Newtonsoft.Json.Linq;
using DordaVik.Forms;
using DordaVik.Helper;
using DordaVik.Variables;
using System;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.OutPat
{
    /// <summary>
    /// 事前超标、超量审核调用(3101)
    /// </summary>
    class PreWarning : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            // Whether analysis is on or off, the input is passed through unchanged.
            if (Global.curEvt.ext.isOpenAnalysis == true)
            {
                #region 获取 服务入参
                if (hIS.GetInsuPatInfo("1", Global.pat, out outParam) != 0)
                {
                    outParam = JsonHelper.setExceptionJson(-1, "获取3101医保明细审核事前分析服务入参失败：", outParam).ToString();
                    return Exception(-1, "", outParam);
                }
                #endregion 
                JObject data = new JObject();
                data = JObject.Parse(outParam);
                // Line breaks are removed from the serialized request before it is wrapped for
                // 3101.
                JObject rtnCenter = invoker.invokeCenterService("3101", JsonHelper.setCenterInpar("3101", data.ToString().Replace("\r\n", "")));
                if (JsonHelper.parseCenterRtnValue(rtnCenter, out errMsg) != 0)
                {
                    outParam = JsonHelper.setExceptionJson(-1, "【3101】医保明细审核事前分析服务调用失败：", errMsg).ToString();
                    return Exception(-1, "", outParam);
                }
                JArray result = JArray.Parse(JsonHelper.getDestValue(rtnCenter, "output.result"));
                // An empty output.result array skips the dialog and continues; with entries only
                // an OK answer continues, and the form is disposed once its answer has been read.
                if (result.HasValues)
                {
                    PreAndInProcessAnalysisForm form = new PreAndInProcessAnalysisForm(rtnCenter);
                    System.Windows.Forms.DialogResult answer = form.ShowDialog();
                    form.Dispose();
                    if (answer != System.Windows.Forms.DialogResult.OK)
                    {
                        errMsg = "事前事中审核不通过，操作员取消!";
                        outParam = JsonHelper.setExceptionJson(-1, "【3101】医保明细审核事前分析服务调用失败：", errMsg).ToString();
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
