/*
 * Reads the patient's card through STA, then queries the insurance center for the patient with
 * transaction 1101 and returns the center response. For work-injury patients it also calls Q002
 * with the psn_no taken from the 1101 response, and puts Q002's gsxx list into that response.
 * trade1101 also writes begntime and the insured area to Global.pat as side effects.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.ReadCard
{
    class ReadCardProcess : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            outParam = "";
            // Reset on each read so the value from an earlier read does not carry over.
            Global.pat.bChangePIN = false;

            JObject petInfoJson = new JObject();
            try
            {
                STA sta = new STA();

                object[] param = new object[2];
                // ReadCard fills the two-element array: index 0 holds a status code (0 means
                // success) and index 1 holds the message used as the error text. A non-numeric
                // status makes Int32.Parse throw, and the catch turns that into an Error.
                sta.ReadCard(param);

                //捕获异常
                if (Int32.Parse(param[0].ToString()) != 0)
                {
                    outParam = param[1].ToString();
                    return Exception(-1, "", outParam);
                }

                //工伤用户调用工伤病人查询
                if (Global.pat.isWorkInjury)
                {
                    // 1101 runs first because Q002 needs the psn_no from its response.
                    if (trade1101(out outParam) != 0)
                    {
                        return Exception(-1, "", outParam);
                    }
                    petInfoJson = JObject.Parse(outParam);
                    Global.pat.psn_no = JsonHelper.getDestValue(petInfoJson, "output.baseinfo.psn_no");

                    if (tradeQ002(out outParam) != 0)
                    {
                        return Exception(-1, "", outParam);
                    }
                    // output.workinjury ends up holding the gsxx array from the Q002 response.
                    petInfoJson["output"]["workinjury"] = new JArray();
                    petInfoJson["output"]["workinjury"] = JArray.Parse(JsonHelper.getDestValue(JObject.Parse(outParam), "output.gsxx"));
                    outParam = petInfoJson.ToString();
                    return Exception(-1, "", outParam);
                }

                //调用1101病人查询交易
                if (trade1101(out outParam) != 0)
                {
                    return Exception(-1, "", outParam);
                }
                // Success carries the raw 1101 response text as the result.
                return Success(outParam);
            }
            catch (Exception e)
            {
                // Any exception, including a failed JSON parse, ends as an Error with the
                // exception message.
                return Error("异常：" + e.Message);
            }
        }

        //1101参保信息查询交易
        private int trade1101(out string outParam)
        {
            // Returns 0 with the serialized center response in outParam, or -1 with a prefixed
            // error message.
            outParam = "";
            string strErrMsg = "";

            JObject centerQuery = new JObject();
            JObject centerQueryData = new JObject();
            JObject centerInParam = new JObject();

            //1101 参保信息查询      
            centerInParam.Add("mdtrt_cert_type", Global.pat.mdtrtcertType);
            centerInParam.Add("mdtrt_cert_no", Global.pat.mdtrtcertNO);
            centerInParam.Add("card_sn", Global.pat.card.SN);
            // begntime is set to the current time only when it is empty, so later queries reuse
            // the first timestamp held on Global.pat.
            if (string.IsNullOrEmpty(Global.pat.begntime))
                Global.pat.begntime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            centerInParam.Add("begntime", Global.pat.begntime);
            centerInParam.Add("psn_cert_type", Global.pat.certType);
            centerInParam.Add("certno", Global.pat.certNO);
            centerInParam.Add("psn_name", Global.pat.name);

            centerQueryData.Add("data", centerInParam);
            centerQuery = invoker.invokeCenterService("1101", JsonHelper.setCenterInpar("1101", centerQueryData));
            if (JsonHelper.parseCenterRtnValue(centerQuery, out strErrMsg) != 0)
            {
                outParam = "获取病人信息失败：" + strErrMsg;
                return -1;
            }

            outParam = centerQuery.ToString();

            // The insured area is taken from the first insuinfo entry only;
            // SetGlobalVariablesAfaterShowPatInfo later overwrites it from the selected record.
            Global.pat.insuplc_admdvs = JsonHelper.getDestValue(JObject.Parse(outParam), "output.insuinfo[0].insuplc_admdvs");

            return 0;
        }
        /// <summary>
        /// Queries transaction Q002 with Global.pat.psn_no, which must be set first. Returns 0 with
        /// the response, or -1 with an error message.
        /// </summary>
        private int tradeQ002(out string outParam)
        {
            outParam = "";
            string strErrMsg = "";

            JObject centerQuery = new JObject();
            JObject centerQueryData = new JObject();
            JObject centerInParam = new JObject();

            centerInParam.Add("psn_no", Global.pat.psn_no);

            centerQueryData.Add("data", centerInParam);
            centerQuery = invoker.invokeCenterService("Q002", JsonHelper.setCenterInpar("Q002", centerQueryData));
            if (JsonHelper.parseCenterRtnValue(centerQuery, out strErrMsg) != 0)
            {
                outParam = "获取病人信息失败：" + strErrMsg;
                return -1;
            }

            outParam = centerQuery.ToString();

            return 0;
        }

    }

}
