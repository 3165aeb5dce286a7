/*
 * Lets the operator choose an insurance record and an identity record in a dialog. The output node
 * is first sent to an insurance service for code conversion, and the converted data is shown in
 * PatientInsuInfo. On OK, the records at the chosen indexes are taken from the unconverted output
 * and placed as selectedInsuInfo and selectedIdInfo before output in a copy of the input. Balance,
 * insurance type and area are then saved on Global.pat.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Forms;
using DordaVik.Helper;
using DordaVik.Variables;
using System;
using System.Windows.Forms;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.ReadCard
{
    class ShowPatInfo : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            // Works on a deep copy so the caller's input is not changed.
            JObject param = (JObject)input.DeepClone();

            JObject output = JObject.Parse(JsonHelper.getDestValue(param, "output"));

            JArray infos = new JArray();
            JObject info = new JObject();
            info.Add("hospitalDr", Global.inf.hospitalDr);
            info.Add("interfaceDr", Global.inf.interfaceDr);
            info.Add("output", output);
            infos.Add(info);

            JObject convertParam = new JObject();
            convertParam.Add("code", MIIrisServices.CONVERT_PAT_INFO);
            convertParam.Add("params", infos);

            InvokeHelper ih = new InvokeHelper();
            // The converted data is only for display; the selected records below are read from the
            // unconverted output.
            JObject convertedInfo = ih.invokeInsuService(convertParam.ToString(), "患者信息编码转换");
            PatientInsuInfo piif = new PatientInsuInfo(convertedInfo);
            try
            {
                if (piif.ShowDialog() == DialogResult.OK)
                {
                    JArray insuArr = JArray.Parse(JsonHelper.getDestValue(output, "insuinfo"));
                    JArray idInfoArr = JArray.Parse(JsonHelper.getDestValue(output, "idetinfo"));

                    // The dialog's indexes must fit insuinfo and idetinfo as ordered in output; an
                    // out-of-range index throws, and the catch reports it as an error.
                    JObject selectInsu = (JObject)insuArr[piif.insuInfoIndex];
                    JObject selectIdInfo;
                    // When idetinfo is empty, idInfoIndex is skipped and an empty object is used.
                    if (idInfoArr.Count != 0)
                    {
                        selectIdInfo = (JObject)idInfoArr[piif.idInfoIndex];
                    }
                    else
                    {
                        selectIdInfo = new JObject();
                    }

                    // JObject.Add throws if the record already has these keys, and the catch
                    // reports that as an error.
                    selectInsu.Add("mdtrt_cert_type", Global.pat.mdtrtcertType);
                    selectInsu.Add("mdtrt_cert_no", Global.pat.mdtrtcertNO);

                    param.Property("output").AddBeforeSelf(new JProperty("selectedInsuInfo", selectInsu));
                    param.Property("output").AddBeforeSelf(new JProperty("selectedIdInfo", selectIdInfo));

                    //save pat extra information
                    Global.pat.balc = JsonHelper.getDestValue(selectInsu, "balc");
                    Global.pat.insuType = JsonHelper.getDestValue(selectInsu, "insutype");
                    Global.pat.insuplc_admdvs = JsonHelper.getDestValue(selectInsu, "insuplc_admdvs");
                    outParam = param.ToString();
                    return Success();
                }
                else
                {
                    // Cancelling or closing the dialog ends the read with an error.
                    outParam = JsonHelper.setExceptionJson(-1, "门诊读卡", "收款员取消读卡").ToString();
                    return Exception(-1, "", outParam);
                }
            }
            catch (Exception e)
            {
                outParam = JsonHelper.setExceptionJson(-1, "患者参保信息展示", e.Message).ToString();
                return Exception(-1, "", outParam);
            }
            finally
            {
                // The dialog is disposed on every path once it has been created.
                piif.Dispose();
            }
        }
    }
}
