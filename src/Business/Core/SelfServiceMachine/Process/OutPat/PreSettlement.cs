/*
 * Computes an outpatient pre-settlement: it takes the fee total from mIS.getSumFee, puts it and
 * Global.pat.mdtrtID into the input's settlement block, sends that block to service 2206, then
 * passes the returned setlinfo to hIS.preSettlement, mIS.convertSettlementWithInsuCode and the
 * hIS.sumInsuRtnSettlInfo check. A nonzero result at any step stops with Exception(-1). On success
 * the updated settlement block becomes outParam, the shape Settlement sends whole as the data of
 * service 2207.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;
using System;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.OutPat
{
    class PreSettlement : AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            if (mIS.getSumFee(out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "获取医保费用各项汇总金额", outParam).ToString();
                return Exception(-1, "", outParam);
            }
            JObject getSumFeeResult = JObject.Parse(outParam);
            //医保结算所需数据
            JObject settlement = JObject.Parse(JsonHelper.getDestValue(input, "settlement"));
            // mdtrt_id is reset because the block may have been built before registration set
            // Global.pat.mdtrtID; medfee_sumamt replaces the empty placeholder with data.Sumamt.
            settlement["mdtrt_id"] = Global.pat.mdtrtID;
            settlement["medfee_sumamt"] = JsonHelper.getDestValue(getSumFeeResult, "data.Sumamt");
            JObject data = new JObject();
            data.Add("data", settlement);

            JObject rtnCenter = invoker.invokeCenterService("2206", JsonHelper.setCenterInpar("2206", data));
            if (JsonHelper.parseCenterRtnValue(rtnCenter, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "出院预结算", outParam).ToString();
                return Exception(-1, "", outParam);
            }
            //返回his结算信息
            JObject outputSetlinfo = JObject.Parse(JsonHelper.getDestValue(rtnCenter, "output.setlinfo"));
            if (hIS.preSettlement(settlement, outputSetlinfo, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "返回结算信息给HIS", outParam).ToString();
                return Exception(-1, "", outParam);
            }

            if (mIS.convertSettlementWithInsuCode(rtnCenter, out outParam) != 0)
            {
                outParam = JsonHelper.setExceptionJson(-1, "结算信息转换", outParam).ToString();
                return Exception(-1, "", outParam);
            }
            getSumFeeResult = new JObject();
            string errMsg = "";
            // A nonzero result means the returned settlement amounts failed the cross-check;
            // errMsg is appended to the shown message.
            if (hIS.sumInsuRtnSettlInfo(JObject.Parse(JsonHelper.getDestValue(rtnCenter, "output.setlinfo")), out getSumFeeResult, out errMsg) != 0)
            {
                outParam = "勾稽关系不符合标准，请联系管理员！" + errMsg;
                return Exception(-1, "", outParam);
            }


            outParam = settlement.ToString();
            return Success();
        }
    }
}
