/*
 * Copies the patient's identity from output.baseinfo, and the insurance details from
 * selectedInsuInfo, into the shared Global.pat. The input is then passed on unchanged. It relies
 * on an earlier step, such as FilterPatInfo or ShowPatInfo, having placed selectedInsuInfo next to
 * output.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.ReadCard
{
    class SetGlobalVariablesAfaterShowPatInfo : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            try
            {
                // patMIFromate is the same object as input, not a copy; nothing here modifies it.
                JObject patMIFromate = input;

                //注入病人基本信息
                Global.pat.certNO = JsonHelper.getDestValue(patMIFromate, "output.baseinfo.certno");
                Global.pat.psn_no = JsonHelper.getDestValue(patMIFromate, "output.baseinfo.psn_no");
                Global.pat.gend = JsonHelper.getDestValue(patMIFromate, "output.baseinfo.gend");
                Global.pat.brdy = JsonHelper.getDestValue(patMIFromate, "output.baseinfo.brdy");
                Global.pat.naty = JsonHelper.getDestValue(patMIFromate, "output.baseinfo.naty");
                Global.pat.age = JsonHelper.getDestValue(patMIFromate, "output.baseinfo.age");
                Global.pat.certType = JsonHelper.getDestValue(patMIFromate, "output.baseinfo.psn_cert_type");
                Global.pat.name = JsonHelper.getDestValue(patMIFromate, "output.baseinfo.psn_name");
                // From here on the values come from the chosen insurance record. They replace the
                // insured area that trade1101 set from the first insuinfo entry.
                Global.pat.insuplc_admdvs = JsonHelper.getDestValue(patMIFromate, "selectedInsuInfo.insuplc_admdvs");
                Global.pat.psn_insu_date = JsonHelper.getDestValue(patMIFromate, "selectedInsuInfo.psn_insu_date");
                Global.pat.cvlserv_flag = JsonHelper.getDestValue(patMIFromate, "selectedInsuInfo.cvlserv_flag");
                Global.pat.balc = JsonHelper.getDestValue(patMIFromate, "selectedInsuInfo.balc");
                Global.pat.emp_name = JsonHelper.getDestValue(patMIFromate, "selectedInsuInfo.emp_name");
                Global.pat.psn_type = JsonHelper.getDestValue(patMIFromate, "selectedInsuInfo.psn_type");
                Global.pat.psn_insu_stas = JsonHelper.getDestValue(patMIFromate, "selectedInsuInfo.psn_insu_stas");
                Global.pat.insuType = JsonHelper.getDestValue(patMIFromate, "selectedInsuInfo.insutype");
                Global.pat.paus_insu_date = JsonHelper.getDestValue(patMIFromate, "selectedInsuInfo.paus_insu_date");

                outParam = input.ToString();
                return Success();
            }
            catch(Exception e)
            {                
                // A failure part way through leaves the fields already assigned changed on
                // Global.pat.
                outParam = "获取患者信息发生异常："+e.Message;
                return Exception(-1, "", outParam);
            }
        }
    }
}
