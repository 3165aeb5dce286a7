/*
 * Builds the request for the pre- and in-process analysis calls 3101/3102 from a HIS JSON string
 * given to the constructor. setPatientByHisBaseInfo must run first: it parses the string once and
 * keeps the first patient and its encounter list, and it fails if either is missing. Get3101Inpar
 * then deep-clones the patient and one encounter, overrides their fields with insurance-side
 * values from the Patients argument and Global.inf through valueOr, and wraps them in the data
 * envelope. The stored HIS objects are never changed, so Get3101Inpar can be called again for
 * different scenes.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;
using System.Linq;

namespace DordaVik.Business
{
    /// <summary>
    /// 事前事中分析（3101/3102）入参组织：由HIS返回的患者、就诊、诊断、医嘱信息（result.patient_dtos）
    /// 按触发场景和当前医保就诊信息组成中心入参 {data:{syscode, task_id, trig_scen, rule_ids, patient_dtos}}
    /// </summary>
    public class PreAndInProcessAnalysis
    {
        string hisInfo;                 // HIS信息串 {result:{patient_dtos:[…]}}
        JObject joPatient;              // HIS患者信息 patient_dtos[0]
        JArray jaEncounter;             // HIS就诊信息 fsi_encounter_dtos

        public PreAndInProcessAnalysis(string hisInfo)
        {
            this.hisInfo = hisInfo;
        }

        /// <summary>
        /// 读取HIS患者及就诊（诊断、医嘱）信息
        /// </summary>
        public int setPatientByHisBaseInfo(out string errMsg)
        {
            errMsg = "";
            try
            {
                JObject joHis = JObject.Parse(hisInfo);
                // SelectToken returns null when result, patient_dtos or its first element is
                // missing, and the as-cast also gives null for a non-object, so both cases reach
                // the error below.
                joPatient = joHis.SelectToken("result.patient_dtos[0]") as JObject;
                if (joPatient == null)
                {
                    errMsg = "HIS未返回患者信息(patient_dtos)";
                    return -1;
                }
                jaEncounter = joPatient["fsi_encounter_dtos"] as JArray;
                if (jaEncounter == null || jaEncounter.Count == 0)
                {
                    errMsg = "HIS未返回患者就诊信息(fsi_encounter_dtos)";
                    return -1;
                }
                return 0;
            }
            catch (Exception ex)
            {
                errMsg = "解析HIS患者信息异常：" + ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 组织3101/3102入参：当前医保就诊的一条fsi_encounter_dto（含诊断、医嘱）
        /// </summary>
        /// <param name="trigScen">触发场景（1门诊挂号 2门诊收费登记 3住院登记 4住院收费登记 5住院执行医嘱 6门诊结算 7门诊预结算 8住院结算 9住院预结算 10购药）</param>
        public int Get3101Inpar(string trigScen, Patients pat, out JObject inpar, out string errMsg)
        {
            inpar = new JObject();
            errMsg = "";
            try
            {
                int scen;
                // The scene must parse as an integer from 1 to 10. For example, "0", "11", "" and
                // "abc" are all rejected before any data is touched.
                if (!int.TryParse(trigScen, out scen) || scen < 1 || scen > 10)
                {
                    errMsg = "触发场景(" + trigScen + ")未配置或无效";
                    return -1;
                }
                // This check enforces the call order: without a successful setPatientByHisBaseInfo
                // there is no patient to build from.
                if (joPatient == null)
                {
                    errMsg = "未读取HIS患者信息";
                    return -1;
                }
                // 取本次医保就诊，HIS未标就诊ID时取第一条
                JObject encounter = (JObject)(jaEncounter.FirstOrDefault(e => (string)e["mdtrt_id"] == pat.mdtrtID && !string.IsNullOrEmpty(pat.mdtrtID))
                    ?? jaEncounter[0]).DeepClone();
                // The chosen encounter is the one whose mdtrt_id matches pat.mdtrtID, which is
                // tried only when that ID is non-empty, and it has been deep-cloned. Each override
                // below prefers the insurance-side value and keeps the HIS value, as text, only
                // when that value is empty.
                encounter["mdtrt_id"] = valueOr(pat.mdtrtID, encounter["mdtrt_id"]);
                encounter["medins_id"] = valueOr(Global.inf.hospitalNO, encounter["medins_id"]);
                encounter["medins_name"] = valueOr(Global.inf.hospitalName, encounter["medins_name"]);
                encounter["medins_admdvs"] = valueOr(Global.inf.areaCode, encounter["medins_admdvs"]);
                encounter["medins_type"] = valueOr(pat.preAndInPro.MedInsType, encounter["medins_type"]);
                // The level falls through three sources: the configured MedInsLevel, then
                // Global.inf.hospitalLevel, then the HIS value.
                encounter["medins_lv"] = valueOr(pat.preAndInPro.MedInsLevel, valueOr(Global.inf.hospitalLevel, encounter["medins_lv"]));
                encounter["insutype"] = valueOr(pat.insuType, encounter["insutype"]);
                encounter["med_type"] = valueOr(pat.medType, encounter["med_type"]);
                // 门诊场景(1 2 6 7)为门诊，购药(10)为购药，其余为住院
                encounter["med_mdtrt_type"] = (scen == 1 || scen == 2 || scen == 6 || scen == 7) ? "1" : scen == 10 ? "3" : "2";
                // A missing or non-array order list is replaced by an empty array and written
                // back, so both the sum below and the center see an array. Diagnoses and
                // operations get the same default.
                JArray orders = encounter["fsi_order_dtos"] as JArray ?? new JArray();
                encounter["fsi_order_dtos"] = orders;
                if (encounter["fsi_diagnose_dtos"] == null) encounter["fsi_diagnose_dtos"] = new JArray();
                if (encounter["fsi_operation_dtos"] == null) encounter["fsi_operation_dtos"] = new JArray();
                // Each order's sumamt is rounded to two places before summing, and a missing
                // sumamt counts as 0; e.g. 10.004 and 2.336 give 10.00 + 2.34 = 12.34.
                encounter["medfee_sumamt"] = orders.Sum(o => Math.Round((decimal?)o["sumamt"] ?? 0m, 2));

                JObject patient = (JObject)joPatient.DeepClone();
                patient["patn_id"] = valueOr(pat.psn_no, patient["patn_id"]);
                // Here the order is reversed: the HIS patient name wins, and pat.name is used only
                // when HIS gives none.
                patient["patn_name"] = valueOr((string)patient["patn_name"], pat.name);
                patient["poolarea"] = valueOr(pat.insuplc_admdvs, patient["poolarea"]);
                // The patient is tied to the chosen encounter's final mdtrt_id and carries only
                // that one encounter.
                patient["curr_mdtrt_id"] = encounter["mdtrt_id"];
                patient["fsi_encounter_dtos"] = new JArray(encounter);

                JObject data = new JObject();
                data.Add("syscode", valueOr(Global.inf.hospitalNO, null));
                // Each built request gets a new 32-hex-digit ID without hyphens.
                data.Add("task_id", Guid.NewGuid().ToString("N"));
                data.Add("trig_scen", trigScen);
                data.Add("rule_ids", new JArray());
                data.Add("patient_dtos", new JArray(patient));
                inpar.Add("data", data);
                return 0;
            }
            catch (Exception ex)
            {
                errMsg = "组织事前事中分析入参异常：" + ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 医保侧值非空时用它，否则用HIS给的值
        /// </summary>
        static string valueOr(string value, JToken other)
        {
            // Both cases return text, so a numeric HIS value becomes its string form and a missing
            // token becomes an empty string.
            return !string.IsNullOrEmpty(value) ? value : (other == null ? "" : other.ToString());
        }
    }
}
