/*
 * Builds a card-reading request for central transaction 1101 from the patient fields in Global.pat
 * and sends it through invoker. On success it writes the returned insured-place division,
 * certificate number and person number back into Global.pat. Process only reports success.
 * trade1101 is a separate entry that returns 0 or -1 and passes back an error message or the reply
 * JSON through outParam.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;

namespace DordaVik.Business.Core.Process
{
    internal class ReadCardProcess : AbstractProcess
    {
        /// <summary>
        /// 进入读卡流程
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public override CallResult Process(JObject input)
        {
            return Success();
        }

        /// <summary>
        /// 读卡
        /// </summary>
        /// <returns></returns>
        public int trade1101(out string outParam)
        {
            JObject jo = new JObject();
            jo.Add("mdtrt_cert_type", Global.pat.mdtrtcertType);
            jo.Add("mdtrt_cert_no", Global.pat.mdtrtcertNO);
            jo.Add("card_sn", Global.pat.card.SN);
            jo.Add("begntime", "");
            jo.Add("psn_cert_type", Global.pat.certType);
            jo.Add("certno", Global.pat.certNO);
            jo.Add("psn_name", Global.pat.name);

            JObject joInput = new JObject();
            joInput.Add("data", jo);
            // The field set is nested under a data key and passed with code 1101 to
            // setCenterInpar, and that result is what gets sent.
            JObject joCenter = invoker.invokeCenterService("1101", JsonHelper.setCenterInpar("1101", joInput));

            // A nonzero result from parseCenterRtnValue means failure; its message arrives in
            // outParam and gets the read-failure prefix.
            if (JsonHelper.parseCenterRtnValue(joCenter, out outParam) != 0)
            {
                outParam = "读卡失败：" + outParam;
                return -1;
            }
            else
            {
                outParam = joCenter.ToString();

                //保存全局变量
                Global.pat.insuplc_admdvs = JsonHelper.getDestValue(JObject.Parse(outParam), "output.insuinfo.insuplc_admdvs");
                // The certificate number sent in the request is replaced by the one in
                // output.baseinfo of the reply.
                Global.pat.certNO = JsonHelper.getDestValue(JObject.Parse(outParam), "output.baseinfo.certno");
                Global.pat.psn_no = JsonHelper.getDestValue(JObject.Parse(outParam), "output.baseinfo.psn_no");

                // Turns nested JSON held as escaped text into bare objects: a quoted,
                // backslash-escaped object string becomes a plain object. This runs after the
                // globals are read, so the parsing above sees the unaltered reply.
                outParam = outParam.Replace("\\", "").Replace("\"{","{").Replace("}\"","}");

                return 0;
            }
        }

    }
}
