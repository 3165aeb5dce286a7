/*
 * Builds the 2401 admission body for AdmissionRegistration from HIS diagnosis data and the patient
 * already held in Global.pat. Diagnoses are filtered by type and numbered, and the one flagged as
 * main supplies the disease code and name. Most visit fields are copied from the HIS mdtrtinfo
 * node. The card data given as input is carried along under patInfo, and any parse or cast error
 * becomes an exception JSON in outParam.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.InPat
{
    /// <summary>
    /// 自助机入院：从HIS获取诊断及就诊信息，组织2401入参（同收款员登记界面的出参，不弹界面）
    /// </summary>
    internal class GetAdmissionRequirements : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            if (hIS.getPatDiagnoses(Global.pat, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "getPatDiagnoses", outParam).ToString();
                return Exception(outParam);
            }
            try
            {
                JObject diagnose = JObject.Parse(outParam);
                // diseinfo is read as text and parsed again. If that text is not a JSON array,
                // JArray.Parse throws and the catch below reports it.
                JArray diseinfo = JArray.Parse(JsonHelper.getDestValue(diagnose, "diseinfo"));
                JArray addArray = new JArray();
                JArray opdArray = new JArray();
                // foreach casts each element to JObject, so a non-object entry also throws into
                // the catch. Types other than ADD and OPD are dropped.
                foreach (JObject dia in diseinfo)
                {
                    if (JsonHelper.getDestValue(dia, "diaTypeCode") == "ADD") addArray.Add(dia);
                    if (JsonHelper.getDestValue(dia, "diaTypeCode") == "OPD") opdArray.Add(dia);
                }
                // 优先入院诊断，无入院诊断时取门诊诊断
                JArray diagArray = addArray.Count > 0 ? addArray : opdArray;
                string diseCodg = "";
                string diseName = "";
                // Numbering starts at 1 in the chosen order, so two ADD entries become 1 and 2. If
                // several carry maindiag_flag 1 the last one wins, and if none does the code and
                // name stay empty.
                for (int i = 0; i < diagArray.Count; i++)
                {
                    diagArray[i]["diag_srt_no"] = i + 1;
                    if (JsonHelper.getDestValue((JObject)diagArray[i], "maindiag_flag") == "1")
                    {
                        diseCodg = JsonHelper.getDestValue((JObject)diagArray[i], "diag_code");
                        diseName = JsonHelper.getDestValue((JObject)diagArray[i], "diag_name");
                    }
                }

                // The medical type is set to 21 here. OrganizeIPPatientInparam later reads it back
                // from the platform registration instead.
                Global.pat.medType = "21";                                                  // 普通住院
                Global.pat.disCode = diseCodg;
                Global.pat.disName = diseName;

                JObject mdtrtinfo = new JObject();
                mdtrtinfo.Add("psn_no", Global.pat.psn_no);
                mdtrtinfo.Add("insutype", Global.pat.insuType);
                mdtrtinfo.Add("coner_name", JsonHelper.getDestValue(diagnose, "mdtrtinfo.coner_name"));
                mdtrtinfo.Add("tel", JsonHelper.getDestValue(diagnose, "mdtrtinfo.tel"));
                mdtrtinfo.Add("begntime", JsonHelper.getDestValue(diagnose, "mdtrtinfo.begntime"));
                mdtrtinfo.Add("mdtrt_cert_type", Global.pat.mdtrtcertType);
                mdtrtinfo.Add("mdtrt_cert_no", Global.pat.mdtrtcertNO);
                mdtrtinfo.Add("med_type", Global.pat.medType);
                mdtrtinfo.Add("ipt_no", JsonHelper.getDestValue(diagnose, "mdtrtinfo.ipt_no"));
                mdtrtinfo.Add("medrcdno", JsonHelper.getDestValue(diagnose, "mdtrtinfo.medrcdno"));
                mdtrtinfo.Add("atddr_no", JsonHelper.getDestValue(diagnose, "mdtrtinfo.atddr_no"));
                mdtrtinfo.Add("chfpdr_name", JsonHelper.getDestValue(diagnose, "mdtrtinfo.chfpdr_name"));
                // The admission description and the operation code and name are sent as empty
                // strings rather than read from HIS.
                mdtrtinfo.Add("adm_diag_dscr", "");
                mdtrtinfo.Add("adm_dept_codg", JsonHelper.getDestValue(diagnose, "mdtrtinfo.adm_dept_codg"));
                mdtrtinfo.Add("adm_dept_name", JsonHelper.getDestValue(diagnose, "mdtrtinfo.adm_dept_name"));
                mdtrtinfo.Add("adm_bed", JsonHelper.getDestValue(diagnose, "mdtrtinfo.adm_bed"));
                mdtrtinfo.Add("dscg_maindiag_code", JsonHelper.getDestValue(diagnose, "mdtrtinfo.dscg_maindiag_code"));
                mdtrtinfo.Add("dscg_maindiag_name", JsonHelper.getDestValue(diagnose, "mdtrtinfo.dscg_maindiag_name"));
                mdtrtinfo.Add("main_cond_dscr", JsonHelper.getDestValue(diagnose, "mdtrtinfo.main_cond_dscr"));
                mdtrtinfo.Add("dise_codg", diseCodg);
                mdtrtinfo.Add("dise_name", diseName);
                mdtrtinfo.Add("oprn_oprt_code", "");
                mdtrtinfo.Add("oprn_oprt_name", "");
                mdtrtinfo.Add("fpsc_no", JsonHelper.getDestValue(diagnose, "mdtrtinfo.fpsc_no"));
                mdtrtinfo.Add("matn_type", JsonHelper.getDestValue(diagnose, "mdtrtinfo.matn_type"));
                mdtrtinfo.Add("birctrl_type", JsonHelper.getDestValue(diagnose, "mdtrtinfo.birctrl_type"));
                mdtrtinfo.Add("latechb_flag", JsonHelper.getDestValue(diagnose, "mdtrtinfo.latechb_flag"));
                mdtrtinfo.Add("dise_type_code", JsonHelper.getDestValue(diagnose, "mdtrtinfo.dise_type_code"));
                mdtrtinfo.Add("insuplc_admdvs", Global.pat.insuplc_admdvs);
                // The visit area comes from the institution settings and the insured area from the
                // patient, not from HIS.
                mdtrtinfo.Add("mdtrtarea_admvs", Global.inf.areaCode);

                JObject output = new JObject();
                output.Add("mdtrtinfo", mdtrtinfo);
                output.Add("diseinfo", diagArray);
                // AdmissionRegistration removes this node before sending 2401, and uses its output
                // part for the full insurance save.
                output.Add("patInfo", input);                                              // 读卡信息（保存参保信息用）
                outParam = output.ToString();
                return Success();
            }
            catch (Exception e)
            {
                outParam = JsonHelper.setExceptionJson(-1, "组织入院登记信息", e.Message).ToString();
                return Exception(outParam);
            }
        }
    }
}
