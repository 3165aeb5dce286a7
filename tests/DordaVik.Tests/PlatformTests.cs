using System.Collections.Generic;
using DordaVik.Business;
using DordaVik.Variables;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordaVik.Tests
{
    /// <summary>
    /// MIIrisServices against the insurance platform stand-in: sign records, registrations, fees, settlements.
    /// Each test uses its own admission, operator and workstation so the shared state file does not mix them.
    /// </summary>
    [Collection("servers")]
    public class PlatformTests : System.IDisposable
    {
        readonly MIIrisServices mis = new MIIrisServices();
        string msg;

        public PlatformTests()
        {
            Global.insuConfig.ip = ServerFixture.BaseUrl;
            Global.insuConfig.url = "insu";
            Global.inf.hospitalDr = 1;
            Global.inf.interfaceDr = 1;
            Global.user.ID = "h3-tester";
            Global.curEvt.mac = "00-H3-00";
        }

        // the operator is kept across calls once set (HisMainBusiness.getSessionInfo), so later tests start without one
        public void Dispose() => Global.user.ID = "";

        static void Visit(int adm, string mdtrtID)
        {
            Global.pat = new Patients { adm_Dr = adm, mdtrtID = mdtrtID, psn_no = "P0001", name = "张三" };
        }

        [Fact]
        public void SignRecordIsFoundForItsWorkstationAndOperatorOnly()
        {
            Assert.Equal(0, mis.saveSignRecord("SIGN-H3-1", out msg));
            string signno = "";
            Assert.True(mis.isSigned(ref signno));
            Assert.Equal("SIGN-H3-1", signno);

            Global.user.ID = "h3-other";
            signno = "";
            Assert.False(mis.isSigned(ref signno));
            Assert.Equal("", signno);
        }

        [Fact]
        public void RegistrationIsFoundByTypeAndStateAndCancelled()
        {
            Visit(9101, "");
            Assert.Equal(0, mis.queryRegisterInfo(1, out msg));
            Assert.Equal("{}", JObject.Parse(msg)["data"].ToString());

            JObject reg = JObject.Parse(@"{""infno"":""2401"",""input"":{""mdtrtinfo"":{""psn_no"":""P0001"",""insutype"":""310"",""med_type"":""21"",
                ""mdtrt_cert_type"":""02"",""mdtrt_cert_no"":""110101198001011234"",""insuplc_admdvs"":""500103"",""dise_codg"":""K35.800"",""dise_name"":""急性阑尾炎""}}}");
            JObject rtn = JObject.Parse(@"{""infcode"":0,""output"":{""result"":{""mdtrt_id"":""MD-9101""}},""validflag"":1,""regstate"":1,""type"":1}");
            Assert.Equal(0, mis.saveInpatRegisterInfo(reg, rtn, out msg));

            Assert.Equal(0, mis.queryRegisterInfo(1, out msg));
            JObject data = (JObject)JObject.Parse(msg)["data"];
            Assert.Equal("21", (string)data["MedicalType"]);
            Assert.Equal("310", (string)data["InsuType"]);
            Assert.Equal("500103", (string)data["InsuranceAreaCode"]);
            Assert.Equal("K35.800", (string)data["DiseasecCode"]);
            Assert.Equal(0, mis.queryRegisterInfo(new List<int> { 3, 4 }, out msg));
            Assert.Equal("{}", JObject.Parse(msg)["data"].ToString());

            Assert.Equal(0, mis.cancleRegister(1, out msg));
            Assert.Equal(-1, mis.cancleRegister(1, out msg));
            Assert.Contains("有效医保登记", msg);
        }

        [Fact]
        public void FeeSumCountsTheSavedLinesWithTheCentrePricing()
        {
            Visit(9102, "MD-9102");
            JArray fees = JArray.Parse(@"[{""feedetl_sn"":""F1"",""mdtrt_id"":""MD-9102"",""det_item_fee_sumamt"":25,""cnt"":2,""pric"":12.5},
                {""feedetl_sn"":""F2"",""mdtrt_id"":""MD-9102"",""det_item_fee_sumamt"":40.5,""cnt"":1,""pric"":40.5}]");
            Assert.Equal(0, mis.insertFee(fees, out msg));
            Assert.Equal(0, mis.updateFee(JArray.Parse(@"[{""feedetl_sn"":""F2"",""fulamt_ownpay_amt"":40.5},{""feedetl_sn"":""F1"",""preselfpay_amt"":2.5}]"), out msg));

            Assert.Equal(0, mis.getSumFee(out msg));
            JObject sum = JObject.Parse(msg);
            Assert.Equal("65.5", (string)sum.SelectToken("data.Sumamt"));
            Assert.Equal("40.5", (string)sum.SelectToken("data.FullOwnPayAmount"));
            Assert.Equal("2.5", (string)sum.SelectToken("data.PreSelfPayAmount"));

            Assert.Equal(0, mis.deleteFee(out msg));
            Assert.Equal(0, mis.getSumFee(out msg));
            Assert.Equal("0", (string)JObject.Parse(msg).SelectToken("data.Sumamt"));
        }

        [Fact]
        public void HisFeesConvertThroughTheMappingAndUnmatchedItemsAreNamed()
        {
            Visit(9103, "MD-9103");
            JObject his = JObject.Parse(@"{""data"":[{""feedetl_sn"":""F1"",""medins_list_codg"":""YP0001"",""medins_list_name"":""阿莫西林胶囊"",""det_item_fee_sumamt"":25}]}");
            Assert.Equal(0, mis.convertHisFeeWithInsuCode(his, out msg));
            JObject line = (JObject)JObject.Parse(msg)["data"][0];
            Assert.Equal("XJ01CAA040A001010100001", (string)line["med_list_codg"]);
            Assert.Equal("MD-9103", (string)line["mdtrt_id"]);
            Assert.Equal("Y", (string)line["validFlag"]);

            ((JArray)his["data"]).Add(JObject.Parse(@"{""feedetl_sn"":""F2"",""medins_list_codg"":""ZZ9999"",""medins_list_name"":""未对照项目""}"));
            Assert.Equal(-1, mis.convertHisFeeWithInsuCode(his, out msg));
            Assert.Contains("ZZ9999 未对照项目", msg);
            Assert.DoesNotContain("YP0001", msg);
        }

        [Fact]
        public void CancelledSettlementLeavesTheRefundRowTheRefundCheckFinds()
        {
            Visit(9104, "MD-9104");
            Global.pat.admType = 1;
            Global.pat.ExpContent = "";
            Global.pat.insuplc_admdvs = "500103";
            JObject rtn = JObject.Parse(@"{""infcode"":0,""output"":{""setlinfo"":{""setl_id"":""SETL-9104"",""mdtrt_id"":""MD-9104"",""psn_no"":""P0001"",
                ""insutype"":""310"",""medfee_sumamt"":65.5,""fund_pay_sumamt"":40,""acct_pay"":10,""psn_cash_pay"":15.5},
                ""setldetail"":[{""fund_pay_type"":""310100"",""fund_payamt"":40}]}}");
            Assert.Equal(0, mis.saveSettlement(rtn, out msg));
            Assert.Equal(0, mis.saveSettlementDetail(rtn, out msg));
            Assert.Equal(-1, mis.saveSettlement(rtn, out msg));

            // the SQL InsuBusiness M5C/Z5C sends
            string valid = "SELECT * FROM  BS_MedInsuSettlement WHERE billType = 1 and ValidFlag = 1 "
                + " AND Hospital_Dr=1 AND Interface_Dr=1 AND SettlementID ='SETL-9104'";
            string refund = " SELECT * FROM  BS_MedInsuSettlement WHERE  ValidFlag = 0 AND BillType = -1 "
                + " AND Hospital_Dr=1 AND Interface_Dr=1 AND SettlementID ='SETL-9104'";
            string byVisit = "SELECT * FROM  BS_MedInsuSettlement WHERE billType = 1 and Hospital_Dr=1 and Adm_Dr='9104' and MdtrtID='MD-9104' Order By ID DESC ";
            JObject found = mis.QuerySettlementInfo(new JObject { ["sqlStr"] = valid });
            Assert.Equal("310", (string)found.SelectToken("result.data[0].InsuranceType"));
            Assert.Equal("500103", (string)found.SelectToken("result.data[0].insuplc_admdvs"));
            Assert.Equal("SETL-9104", (string)mis.QuerySettlementInfo(new JObject { ["sqlStr"] = byVisit }).SelectToken("result.data[0].SettlementID"));
            Assert.Empty((JArray)mis.QuerySettlementInfo(new JObject { ["sqlStr"] = refund }).SelectToken("result.data"));

            Global.pat.settlID = "SETL-9104";
            Assert.Equal(0, mis.cancleSettlement("SETL-9104-R", out msg));
            Assert.Empty((JArray)mis.QuerySettlementInfo(new JObject { ["sqlStr"] = valid }).SelectToken("result.data"));
            JArray rows = (JArray)mis.QuerySettlementInfo(new JObject { ["sqlStr"] = refund }).SelectToken("result.data");
            Assert.Single(rows);
            Assert.Equal(-65.5, (double)rows[0]["Sumamt"]);
            Assert.Equal("SETL-9104-R", (string)rows[0]["CancelSettlementID"]);
            Assert.Equal(-1, mis.cancleSettlement("SETL-9104-R", out msg));

            Assert.Equal("-1", (string)mis.QuerySettlementInfo(new JObject { ["sqlStr"] = "DELETE FROM BS_MedInsuSettlement" })["errorCode"]);
        }
    }
}
