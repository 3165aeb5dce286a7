/*
 * Checks two HIS-side computations offline: the settlement consistency check of
 * HisIrisServices.sumInsuRtnSettlInfo, and the 3101/3102 input that PreAndInProcessAnalysis builds
 * from a HIS patient JSON. Neither test belongs to the servers collection or calls a server.
 */
using DordaVik.Business;
using DordaVik.Variables;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordaVik.Tests
{
    /// <summary>
    /// The settlement amount check and the 3101/3102 input built from the HIS patient info; no server needed.
    /// </summary>
    public class HisTests
    {
        [Fact]
        public void SettlementAmountsMustAddUp()
        {
            HisIrisServices his = new HisIrisServices();
            JObject sum;
            string msg;
            // Consistent amounts: 60.20 + 40.30 = 100.50 for the total, and 10 + 30.30 = 40.30 for
            // the personal part, so the check returns 0.
            JObject setl = JObject.Parse("{\"medfee_sumamt\":100.50,\"fund_pay_sumamt\":60.20,\"psn_part_amt\":40.30,\"acct_pay\":10,\"psn_cash_pay\":30.30}");
            Assert.Equal(0, his.sumInsuRtnSettlInfo(setl, out sum, out msg));

            // With 60.10 the sum is 60.10 + 40.30 = 100.40, which misses 100.50, so the check
            // returns -1 and the message names the total fee.
            setl["fund_pay_sumamt"] = 60.10;
            Assert.Equal(-1, his.sumInsuRtnSettlInfo(setl, out sum, out msg));
            Assert.Contains("医疗费总额", msg);

            setl["fund_pay_sumamt"] = 60.20;
            // The fund is restored, but 10 + 30 = 40 misses 40.30, so only the personal-part sum
            // fails.
            setl["psn_cash_pay"] = 30;
            Assert.Equal(-1, his.sumInsuRtnSettlInfo(setl, out sum, out msg));
            Assert.Contains("个人负担总额", msg);
        }

        [Fact]
        public void AnalysisInputHoldsTheCurrentEncounterWithItsDiagnosesAndOrders()
        {
            // Two encounters, of which only M100 matches the patient's mdtrtID. patn_id is empty
            // here, so the built input must take it from elsewhere.
            string hisInfo = @"{""result"":{""patient_dtos"":[{""patn_id"":"""",""patn_name"":""张三"",""gend"":""1"",""brdy"":""1980-01-01"",
                ""fsi_encounter_dtos"":[
                  {""mdtrt_id"":""OLD"",""fsi_diagnose_dtos"":[],""fsi_order_dtos"":[]},
                  {""mdtrt_id"":""M100"",""fsi_diagnose_dtos"":[{""dise_codg"":""J06.900"",""maindise_flag"":""1""},{""dise_codg"":""R50.900"",""maindise_flag"":""0""}],
                   ""fsi_order_dtos"":[{""hilist_code"":""X1"",""cnt"":2,""pric"":12.5,""sumamt"":25},{""hilist_code"":""X2"",""cnt"":1,""pric"":20,""sumamt"":20}]}]}]}}";
            Patients pat = new Patients { mdtrtID = "M100", psn_no = "P0001", insuType = "310", medType = "11", insuplc_admdvs = "500100" };
            PreAndInProcessAnalysis analysis = new PreAndInProcessAnalysis(hisInfo);
            string msg;
            Assert.Equal(0, analysis.setPatientByHisBaseInfo(out msg));
            JObject inpar;
            // Trigger scene 0 is refused and 7 is accepted.
            Assert.Equal(-1, analysis.Get3101Inpar("0", pat, out inpar, out msg));

            Assert.Equal(0, analysis.Get3101Inpar("7", pat, out inpar, out msg));
            JObject data = (JObject)inpar["data"];
            Assert.Equal("7", (string)data["trig_scen"]);
            JObject patient = (JObject)data["patient_dtos"][0];
            // patn_id and poolarea come from the Patients object (psn_no and insuplc_admdvs), not
            // from the HIS JSON.
            Assert.Equal("P0001", (string)patient["patn_id"]);
            Assert.Equal("500100", (string)patient["poolarea"]);
            JArray encounters = (JArray)patient["fsi_encounter_dtos"];
            // The OLD encounter is dropped and only the current stay is kept.
            Assert.Single(encounters);
            Assert.Equal("M100", (string)encounters[0]["mdtrt_id"]);
            Assert.Equal("1", (string)encounters[0]["med_mdtrt_type"]);
            Assert.Equal("310", (string)encounters[0]["insutype"]);
            Assert.Equal(2, ((JArray)encounters[0]["fsi_diagnose_dtos"]).Count);
            Assert.Equal(2, ((JArray)encounters[0]["fsi_order_dtos"]).Count);
            // The total is the sum of the orders' sumamt: 25 + 20 = 45.
            Assert.Equal(45m, (decimal)encounters[0]["medfee_sumamt"]);
        }
    }
}
