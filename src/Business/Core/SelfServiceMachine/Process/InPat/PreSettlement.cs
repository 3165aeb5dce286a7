/*
 * Sends the Settlement part of the organized input to the center as 2303 pre-settlement. It then
 * passes the returned setlinfo to HIS with the visit, record and bill IDs from Global.pat. On
 * success the input is passed on unchanged, so Settlement sends the same body as 2304.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.InPat
{
    /// <summary>
    /// 自助机住院预结算（2303），预结算结果返回HIS（同 HisMainBusiness.preSettlement）；入参原样传给结算
    /// </summary>
    internal class PreSettlement : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            JObject data = new JObject();
            data.Add("data", input["Settlement"]);
            JObject joRtn = invoker.invokeCenterService("2303", JsonHelper.setCenterInpar("2303", data));
            if (JsonHelper.parseCenterRtnValue(joRtn, out errMsg) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "出院预结算", errMsg).ToString();
                return Exception(outParam);
            }

            // setlinfo must be a JSON object for JObject.Parse to succeed.
            JObject joSetlinfo = JObject.Parse(JsonHelper.getDestValue(joRtn, "output.setlinfo"));
            JObject joInpar = new JObject();
            joInpar.Add("admID", Global.pat.adm_Dr);
            joInpar.Add("recordID", Global.pat.recordID);
            joInpar.Add("billID", Global.pat.billID);
            if (hIS.preSettlementInfo(joInpar, joSetlinfo, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "出院预结算", outParam).ToString();
                return Exception(outParam);
            }
            outParam = input.ToString();
            return Success();
        }
    }
}
