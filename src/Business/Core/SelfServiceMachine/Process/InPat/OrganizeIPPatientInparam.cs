/*
 * Prepares the discharge settlement chain. It reads the fee totals and the registration record
 * from the insurance platform and the diagnoses from HIS, copying registration fields into
 * Global.pat as it goes. It returns one JSON holding DischargeRegister, the 2402 body used by
 * DischargeRegistration, and Settlement, the body that PreSettlement and Settlement send as 2303
 * and 2304. The fee check runs first, so a visit with no uploaded fees stops before any other
 * query. Parse or cast errors inside the try block become an exception JSON in outParam.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.InPat
{
    /// <summary>
    /// 自助机出院结算：由费用汇总、云平台登记信息和HIS诊断组织出院登记（DischargeRegister）和结算（Settlement）入参
    /// （同收款员出院结算界面的出参，不弹界面；结算方式普通、使用个人账户）
    /// </summary>
    internal class OrganizeIPPatientInparam : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            // The patient is marked for discharge with admType 2 and RYorCY 2 before the platform
            // calls. Settlement sets admType 2 again before its save.
            Global.pat.admType = 2;
            Global.pat.RYorCY = "2";                                                    // 出院
            if (mIS.getSumFee(out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "获取医保费用各项汇总金额", outParam).ToString();
                return Exception(outParam);
            }
            JObject joSumFee = JObject.Parse(outParam);
            string sumamt = JsonHelper.getDestValue(joSumFee, "data.Sumamt");
            // An empty sum or the exact string 0 stops here. A value such as 0.00 is a different
            // string and passes.
            if (sumamt == "" || sumamt == "0")
            {
                outParam = JsonHelper.setExceptionJson(-1, "出院结算", "未上传医保费用！").ToString();
                return Exception(outParam);
            }

            if (mIS.queryRegisterInfo(1, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "查询患者云平台登记信息", outParam).ToString();
                return Exception(outParam);
            }
            JObject joRegister = JObject.Parse(outParam);
            // The medical type, insurance type and area overwrite whatever admission set. For
            // example, the 21 set by GetAdmissionRequirements is replaced by the stored platform
            // value.
            Global.pat.medType = JsonHelper.getDestValue(joRegister, "data.MedicalType");
            Global.pat.insuType = JsonHelper.getDestValue(joRegister, "data.InsuType");
            Global.pat.insuplc_admdvs = JsonHelper.getDestValue(joRegister, "data.InsuranceAreaCode");
            Global.pat.ExpContent = JsonHelper.getDestValue(joRegister, "data.ExpContent");
            Global.pat.DiseasecCode = JsonHelper.getDestValue(joRegister, "data.DiseasecCode");
            Global.pat.DiseasecName = JsonHelper.getDestValue(joRegister, "data.DiseasecName");
            if (Global.pat.insuType == "410")     // 工伤
            {
                Global.pat.isWorkInjury = true;
            }

            if (hIS.getPatDiagnoses(Global.pat, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "getPatDiagnoses", outParam).ToString();
                return Exception(outParam);
            }
            try
            {
                JObject joHisRtnInfo = JObject.Parse(outParam);
                // Diagnoses are filtered as at admission, but with DIS first and ADD as the
                // fallback. OPD entries are never used here.
                JArray jaDiagnosis = JArray.Parse(JsonHelper.getDestValue(joHisRtnInfo, "diseinfo"));
                // 出院诊断，无出院诊断时取入院诊断
                JArray filterDia = new JArray();
                foreach (JObject dia in jaDiagnosis)
                {
                    if (JsonHelper.getDestValue(dia, "diaTypeCode") == "DIS") filterDia.Add(dia);
                }
                if (filterDia.Count == 0)
                {
                    foreach (JObject dia in jaDiagnosis)
                    {
                        if (JsonHelper.getDestValue(dia, "diaTypeCode") == "ADD") filterDia.Add(dia);
                    }
                }
                // Each kept entry is numbered from 1 and tagged with the visit ID, so three DIS
                // entries get 1, 2 and 3.
                for (int i = 0; i < filterDia.Count; i++)
                {
                    filterDia[i]["diag_srt_no"] = i + 1;
                    filterDia[i]["mdtrt_id"] = Global.pat.mdtrtID;
                }

                // 生育取登记病种，其余取HIS出院主诊断
                string diseCodg = JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.dscg_maindiag_code");
                string diseName = JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.dscg_maindiag_name");
                // Medical type 26 uses the disease saved with the registration. Other types keep
                // the HIS discharge main diagnosis.
                if (Global.pat.medType == "26")
                {
                    diseCodg = Global.pat.DiseasecCode;
                    diseName = Global.pat.DiseasecName;
                }

                JObject dischargeRegister = new JObject();
                dischargeRegister.Add("mdtrt_id", Global.pat.mdtrtID);
                dischargeRegister.Add("psn_no", Global.pat.psn_no);
                dischargeRegister.Add("insutype", Global.pat.insuType);
                // The end time is the configured HIS discharge time, while dscgTime in the
                // settlement body below is the current clock.
                dischargeRegister.Add("endtime", Global.Set.hisDischargeTime);
                dischargeRegister.Add("dise_codg", diseCodg);
                dischargeRegister.Add("dise_name", diseName);
                dischargeRegister.Add("oprn_oprt_code", "");
                dischargeRegister.Add("oprn_oprt_name", "");
                dischargeRegister.Add("fpsc_no", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.fpsc_no"));
                dischargeRegister.Add("matn_type", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.matn_type"));
                dischargeRegister.Add("birctrl_type", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.birctrl_type"));
                dischargeRegister.Add("latechb_flag", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.latechb_flag"));
                dischargeRegister.Add("pret_flag", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.pret_flag"));
                // cop_flag takes the HIS dise_type_code value. The discharge department and bed
                // reuse the HIS admission department and bed fields.
                dischargeRegister.Add("cop_flag", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.dise_type_code"));
                dischargeRegister.Add("dscg_dept_codg", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.adm_dept_codg"));
                dischargeRegister.Add("dscg_dept_name", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.adm_dept_name"));
                dischargeRegister.Add("dscg_bed", JsonHelper.getDestValue(joHisRtnInfo, "mdtrtinfo.adm_bed"));
                // The discharge way is fixed at 1.
                dischargeRegister.Add("dscg_way", "1");
                dischargeRegister.Add("insuplc_admdvs", Global.pat.insuplc_admdvs);
                dischargeRegister.Add("mdtrtarea_admvs", Global.inf.areaCode);

                JObject joDischargeInfo = new JObject();
                joDischargeInfo.Add("dscginfo", dischargeRegister);
                joDischargeInfo.Add("diseinfo", filterDia);

                JObject joSettlement = new JObject();
                joSettlement.Add("psn_no", Global.pat.psn_no);
                joSettlement.Add("chrg_bchno", Global.pat.adm_Dr.ToString());               // 收费批次号（同费用上传）
                joSettlement.Add("mdtrt_cert_type", Global.pat.mdtrtcertType);
                joSettlement.Add("mdtrt_cert_no", Global.pat.mdtrtcertNO);
                joSettlement.Add("med_type", Global.pat.medType);
                // medfee_sumamt reuses the sumamt string checked above, so the settled total
                // matches the platform sum.
                joSettlement.Add("medfee_sumamt", sumamt);
                // Settlement way 01, account flag 1 and mid-settlement 0 are fixed values. They
                // equal the default discharge audit copy saved at admission.
                joSettlement.Add("psn_setlway", "01");
                joSettlement.Add("mdtrt_id", Global.pat.mdtrtID);
                joSettlement.Add("acct_used_flag", "1");
                joSettlement.Add("insutype", Global.pat.insuType);
                joSettlement.Add("invono", "");
                joSettlement.Add("mid_setl_flag", "0");
                // The three self-pay amounts come from the same fee summary as the total.
                joSettlement.Add("fulamt_ownpay_amt", JsonHelper.getDestValue(joSumFee, "data.FullOwnPayAmount"));
                joSettlement.Add("overlmt_selfpay", JsonHelper.getDestValue(joSumFee, "data.OverLimitAmount"));
                joSettlement.Add("preselfpay_amt", JsonHelper.getDestValue(joSumFee, "data.PreSelfPayAmount"));
                joSettlement.Add("dscgTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // Only work injury visits get SpecialType GGS. Insurance type 410 read above sets
                // that flag.
                if (Global.pat.isWorkInjury)
                    joSettlement.Add("SpecialType", "GGS");
                // Both trace counts are taken from the global settings.
                joSettlement.Add("minpacunt_drug_trac_cnt", Global.Set.minpacunt_drug_trac_cnt);
                joSettlement.Add("mcs_trac_cnt", Global.Set.mcs_trac_cnt);

                // These key names must match what DischargeRegistration, PreSettlement and
                // Settlement read: DischargeRegister and Settlement.
                JObject output = new JObject();
                output.Add("DischargeRegister", joDischargeInfo);
                output.Add("Settlement", joSettlement);
                outParam = output.ToString();
                return Success();
            }
            catch (Exception e)
            {
                outParam = JsonHelper.setExceptionJson(-1, "组织出院结算信息", e.Message).ToString();
                return Exception(outParam);
            }
        }
    }
}
