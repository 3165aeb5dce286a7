/*
 * Gathers the patient's diagnoses from hIS.getPatDiagnoses and merges them with fields of
 * Global.pat into one JSON object with five blocks: data (registration fields), mdtrtinfo (visit
 * fields), diseinfo (diagnosis list), settlement (settlement fields with an empty fee total) and
 * patInfo (the input as given). Register, UploadAdmInfo and PreSettlement read these same keys
 * from their own input. The result goes out through outParam, while a failed diagnosis lookup or
 * an exception while building the blocks returns Exception(-1). Values copied from Global.pat,
 * mdtrtID included, are whatever they hold when this runs.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.OutPat
{
    class OrganizePatientRegistrationInfo : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            // On a nonzero return the same out string carries the error text wrapped below; on
            // zero it holds the diagnosis JSON parsed next.
            string dianosis;
            if (hIS.getPatDiagnoses(Global.pat, out dianosis) != 0)
            {    
                outParam = JsonHelper.setExceptionJson(-1, "getPatDiagnoses", dianosis).ToString();
                return Exception(-1, "", outParam);
            }

            // rtnDiag is read for a diseinfo array and a mdtrtinfo object; this parse sits before
            // the try, so only failures after it become the display-error message in the catch.
            JObject rtnDiag = JObject.Parse(dianosis);
            JObject HisResult = new JObject();

            try
            {
                #region HisResult["diseinfo"]
                // The array comes back as text and is reparsed, and this JArray is the instance
                // stored under diseinfo at the end, so the name and flag edits below change the
                // output directly.
                JArray diseinfo = JArray.Parse(JsonHelper.getDestValue(rtnDiag, "diseinfo"));

                // An empty medType on the patient falls back to "11" for the visit upload and the
                // settlement block below.
                string medType = string.IsNullOrEmpty(Global.pat.medType) ? "11" : Global.pat.medType;//非异地就诊传入"11"
                string payType = "01";//自费

                // Codes 1 to 4 get a readable diag_type_name, so diag_type "3" becomes 中医主病诊断 (TCM
                // main disease diagnosis); any other or missing code leaves the entry without that
                // field.
                for (int i = 0; i < diseinfo.Count; i++)
                {
                    string diag_type = JsonHelper.getDestValue((JObject)diseinfo[i], "diag_type");
                    switch (diag_type)
                    {
                        case "1":
                            diseinfo[i]["diag_type_name"] = new JObject();
                            diseinfo[i]["diag_type_name"] = "西医主要诊断";
                            break;
                        case "2":
                            diseinfo[i]["diag_type_name"] = new JObject();
                            diseinfo[i]["diag_type_name"] = "西医其他诊断";
                            break;
                        case "3":
                            diseinfo[i]["diag_type_name"] = new JObject();
                            diseinfo[i]["diag_type_name"] = "中医主病诊断";
                            break;
                        case "4":
                            diseinfo[i]["diag_type_name"] = new JObject();
                            diseinfo[i]["diag_type_name"] = "中医主证诊断";
                            break;
                        default:
                            break;
                    }
                }

                #endregion

                #region HisResult["mdtrtinfo"]
                // Read once and reused as dise_codg and dise_name in the visit block.
                string dscgMaindiagCode = JsonHelper.getDestValue(rtnDiag, "mdtrtinfo.dscg_maindiag_code");//出院主诊断编码
                string dscgMaindiagName = JsonHelper.getDestValue(rtnDiag, "mdtrtinfo.dscg_maindiag_name");//出院主诊断名称
                #endregion

                #region  HisResult["data"],挂号所需参数
                // Registration fields that Register later wraps for service 2201; doctor and
                // department come from the diagnosis reply, identity and certificate fields from
                // Global.pat.
                JObject data = new JObject();

                data.Add("psn_no", Global.pat.psn_no);                                                  // 人员编号
                data.Add("insutype", Global.pat.insuType);                                            // 险种类型
                string begntime = JsonHelper.getDestValue(rtnDiag, "mdtrtinfo.begntime");
                // With no start time in the reply, the current local time is used as
                // year-month-day hour:minute:second, and the same begntime goes into the visit
                // block so both requests agree.
                if (string.IsNullOrEmpty(begntime))
                {
                    begntime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
                data.Add("begntime", begntime);                                                        // 开始时间
                data.Add("mdtrt_cert_type", Global.pat.mdtrtcertType);                                 // 就诊凭证类型
                data.Add("mdtrt_cert_no", Global.pat.mdtrtcertNO);                                     // 就诊凭证编号          
                data.Add("ipt_otp_no", Global.pat.adm_Dr.ToString());                                  // 住院/门诊号
                data.Add("atddr_no", JsonHelper.getDestValue(rtnDiag, "mdtrtinfo.atddr_no"));          // 医师编码
                data.Add("dr_name", JsonHelper.getDestValue(rtnDiag, "mdtrtinfo.chfpdr_name"));        // 医师姓名
                data.Add("dept_code", JsonHelper.getDestValue(rtnDiag, "mdtrtinfo.adm_dept_codg"));    // 科室编码
                data.Add("dept_name", JsonHelper.getDestValue(rtnDiag, "mdtrtinfo.adm_dept_name"));    // 科室名称
                data.Add("exp_content", "");                                                              // 扩展字段
                data.Add("caty", "A10");
                #endregion

                #region  HisResult["mdtrtinfo"],结算所需参数
                // Register and UploadAdmInfo overwrite this block's mdtrt_id with
                // Global.pat.mdtrtID after registration, and UploadAdmInfo may also replace
                // med_type.
                JObject mdtrtinfo1 = new JObject();

                // Sets vali_flag "1" on every entry of the shared diseinfo array, so the flag
                // travels in the diseinfo block rather than in mdtrtinfo1.
                for (int i = 0; i < diseinfo.Count; i++)
                {
                    diseinfo[i]["vali_flag"] = new JObject();
                    diseinfo[i]["vali_flag"] = "1";
                }
                mdtrtinfo1.Add("mdtrt_id", Global.pat.mdtrtID);
                mdtrtinfo1.Add("psn_no", Global.pat.psn_no);
                mdtrtinfo1.Add("med_type", medType);                                //就医方式
                mdtrtinfo1.Add("begntime", begntime);
                mdtrtinfo1.Add("main_cond_dscr", JsonHelper.getDestValue(rtnDiag, "mdtrtinfo.main_cond_dscr"));
                mdtrtinfo1.Add("dise_codg", dscgMaindiagCode);
                mdtrtinfo1.Add("dise_name", dscgMaindiagName);
                mdtrtinfo1.Add("birctrl_type", JsonHelper.getDestValue(rtnDiag, "mdtrtinfo.birctrl_type"));
                mdtrtinfo1.Add("matn_type", JsonHelper.getDestValue(rtnDiag, "mdtrtinfo.matn_type"));
                mdtrtinfo1.Add("expContent", "");


                #endregion 

                #region  HisResult["settlement"]

                // medfee_sumamt stays empty here; PreSettlement fills it from the fee summary and
                // also resets mdtrt_id.
                JObject settlement = new JObject();
                settlement.Add("psn_no", Global.pat.psn_no);                        //人员编号
                settlement.Add("mdtrt_cert_type", Global.pat.mdtrtcertType);        //就诊凭证类型
                settlement.Add("mdtrt_cert_no", Global.pat.mdtrtcertNO);            //就诊凭证编号
                settlement.Add("med_type", medType);                                //就医方式
                settlement.Add("medfee_sumamt", "");                                //医疗费总额
                settlement.Add("psn_setlway", payType);                             //个人结算类型
                settlement.Add("mdtrt_id", Global.pat.mdtrtID);                     //就诊ID
                settlement.Add("chrg_bchno", Global.pat.adm_Dr.ToString());         //收费批次号
                settlement.Add("acct_used_flag", "1");                              //账户使用标志1-使用账户，0-不使用账户默认为0
                settlement.Add("insutype", Global.pat.insuType);                    //险种类型
                settlement.Add("pub_hosp_rfom_flag", "");                           //公立医院改革标志
                settlement.Add("insuplc_admdvs", Global.pat.insuplc_admdvs);        //参保地医保区划
                settlement.Add("exp_content", "");                                  //扩展字段
                #endregion
  
                HisResult.Add("data", data);
                HisResult.Add("mdtrtinfo", mdtrtinfo1);
                HisResult.Add("diseinfo", diseinfo);
                HisResult.Add("settlement", settlement);
                // patInfo keeps the original input so Register can pass it to
                // hBus.insertPatCurInsuInfo.
                HisResult.Add("patInfo", input);

                outParam = HisResult.ToString();
                return Success();
            }
            catch (Exception e)
            {
                outParam = "登记界面显示异常：" + e.Message;
                return Exception(-1, "", outParam);
            }
        }
    }
}
