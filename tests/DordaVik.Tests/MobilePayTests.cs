/*
 * Calls MobilePay, OneCodePay and InvokeHelper directly rather than through InsuBusiness, so the
 * constructor sets by hand the Global configuration these classes read. That configuration covers
 * the HIS and platform addresses, the hospital identity, and the mobile-pay and one-code-pay
 * credentials. The credentials come from the stub's centerurl2.json, with its port rewritten to
 * the running server's port. Global.pat is replaced before each MobilePay step so that no step
 * sees patient data left by the one before.
 */
using System.IO;
using DordaVik.Business;
using DordaVik.Helper;
using DordaVik.Variables;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordaVik.Tests
{
    /// <summary>
    /// The services reached through CenterURL2 (stubs/StubServers/data/centerurl2.json): mobile pay through MobilePay
    /// and one-code pay through OneCodePay.
    /// </summary>
    [Collection("servers")]
    public class MobilePayTests
    {
        readonly JObject cfg;
        string msg;

        public MobilePayTests()
        {
            // The stub file names a fixed port, which is replaced by the port the fixture actually
            // started.
            cfg = JObject.Parse(File.ReadAllText(Path.Combine(ServerFixture.RepoRoot(), "stubs", "StubServers", "data", "centerurl2.json"))
                .Replace("127.0.0.1:18780", "127.0.0.1:" + ServerFixture.Port));
            Global.hisConfig.ip = Global.insuConfig.ip = ServerFixture.BaseUrl;
            Global.hisConfig.url = "his";
            Global.insuConfig.url = "insu";
            Global.inf.hospitalDr = 1;
            Global.inf.interfaceDr = 1;
            Global.inf.hospitalNO = "H50010300001";
            Global.inf.hospitalName = "渝中示范医院";
            Global.inf.MobilePay = new BranchBusinessInfo { url = (string)cfg["mobilePayURL"], appid = (string)cfg["mobilePayAppId"],
                secretKey = (string)cfg["mobilePaySecretKey"], privateKey = (string)cfg["mobilePayPrivateKey"], publicKey = (string)cfg["mobilePayPublicKey"] };
            Global.inf.oneCodePay = new OneCodePayInfo { url = (string)cfg["oneCodePay"]["url"], businessSystemNO = (string)cfg["oneCodePay"]["businessSystemNO"],
                businessSystemKey = (string)cfg["oneCodePay"]["businessSystemKey"] };
            Global.pat = new Patients();
        }

        /// <summary>
        /// Builds a job string for admission 1001, inserting insuAdmObj as raw JSON text.
        /// </summary>
        static string Input(string businessType, string insuAdmObj) =>
            "{\"businessType\":\"" + businessType + "\",\"params\":[{\"admID\":1001,\"recordID\":\"R1001\",\"billID\":\"B1001\"}],\"insuAdmObj\":" + insuAdmObj + "}";

        string OrderState(string payOrdId)
        {
            Global.pat = new Patients();
            // The callback job carries the order id in params and an empty payOrdId in insuAdmObj.
            MobilePay callback = new MobilePay("{\"businessType\":\"M6CallBack\",\"params\":[{\"payOrdId\":\"" + payOrdId + "\"}],\"insuAdmObj\":{\"payOrdId\":\"\"}}", out msg);
            Assert.Equal(0, callback.MobilePayCallbackSettlement(out msg));
            return (string)JObject.Parse(msg)["result"]["ordStas"];
        }

        [Fact]
        public void OnlinePaidOrderIsRefundedWholeAndOnlyOnce()
        {
            MobilePay settle = new MobilePay(Input("M6", @"{""payAuthNo"":""AUTH-H6-1"",""psn_no"":""P0001"",""psn_name"":""张三"",""psn_cert_type"":""01"",
                ""certno"":""110101198001011234"",""insutype"":""310"",""med_type"":""11"",""mdtrt_cert_type"":""01"",""insuplc_admdvs"":""500103""}"), out msg);
            // For a complete job the constructor leaves msg empty.
            Assert.Equal("", msg);
            Assert.True(settle.MobilePaySettlement(out msg) == 0, msg);
            JObject order = (JObject)JObject.Parse(msg)["result"];
            string payOrdId = (string)order["payOrdId"];

            Global.pat = new Patients();
            // The same job string is used for the confirmation and for both refunds. onlineYBFalg
            // Y marks an online-paid order.
            string saved = Input("M6Confirm", "{\"payOrdId\":\"" + payOrdId + "\",\"onlineYBFalg\":\"Y\"}");
            MobilePay confirm = new MobilePay(saved, out msg);
            Assert.True(confirm.MobilePayConfirmSettlement(out msg) == 0, msg);

            Global.pat = new Patients();
            MobilePay cancel = new MobilePay(saved, out msg);
            Assert.True(cancel.MobilePayCancelSettlement(out msg) == 0, msg);
            // State 7 after the whole online payment is refunded; the outpatient test expects 8
            // when only the insurance part is refunded.
            Assert.Equal("7", OrderState(payOrdId));

            Global.pat = new Patients();
            // A second refund of the same order must fail with -1.
            Assert.Equal(-1, new MobilePay(saved, out msg).MobilePayCancelSettlement(out msg));
        }

        [Fact]
        public void CentreCallAfterAMobilePayCallStillReachesTheCentre()
        {
            Global.inf.centerURL = ServerFixture.BaseUrl + "/center";
            InvokeHelper invoker = new InvokeHelper();
            // The result of the mobile-pay call is ignored; only its effect on the later centre
            // call matters.
            invoker.invokeMPService("6301", "{\"payOrdId\":\"NO-SUCH-ORDER\"}");
            JObject rtn = invoker.invokeCenterService("Q002", JsonHelper.setCenterInpar("Q002", "{\"data\":{\"psn_no\":\"P0003\"}}"));
            // The centre call made after it must still answer with infcode 0.
            Assert.Equal("0", (string)rtn["infcode"]);
        }

        [Fact]
        public void OneCodePayCertificateOnlyForASignedUsableVoucher()
        {
            // The voucher is signed but unusable, so fetching a certificate must fail with -1 and
            // that reason.
            Global.pat = new Patients { ecToken = "ECT0002", isOneCodePayEnabled = true, recordID = "OCP-H6-1" };
            OneCodePay ocp = new OneCodePay();
            Assert.Equal(-1, ocp.GetCertAndSendToHis(12.5m, out msg));
            Assert.Contains("已签约不可用", msg);
        }
    }
}
