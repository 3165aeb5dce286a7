/*
 * Checks helpers that need no server: the return codes and messages of each reply parser, the
 * header setCenterInpar builds from Global state, how invokeCenterService reports a centre that
 * cannot be reached, CloudImageService refusing an unknown infno, the EncryptHelper round trip and
 * signature check with SM2 keys, and ProgressDialog threading. Several tests write shared Global
 * fields (inf, user, curEvt, pat) and leave most of them set, so later tests in the same process
 * see those values.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using DordaVik.Business;
using DordaVik.Common;
using DordaVik.Helper;
using DordaVik.Variables;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Xunit;

namespace DordaVik.Tests
{
    /// <summary>
    /// Message building and reading, transport failure, and the mobile-pay crypto; no server needed.
    /// </summary>
    public class FoundationTests
    {
        [Fact]
        public void ReplyParsersTellSuccessFromFailure()
        {
            string msg;
            // A reply with infcode 0 gives 0, and infcode -1 gives -1 with err_msg. A reply that
            // has errorCode and errorMessage instead of infcode gives -2 with errorMessage.
            Assert.Equal(0, JsonHelper.parseCenterRtnValue(JObject.Parse("{\"infcode\":0,\"output\":{}}"), out msg));
            Assert.Equal(-1, JsonHelper.parseCenterRtnValue(JObject.Parse("{\"infcode\":-1,\"err_msg\":\"无此人员\"}"), out msg));
            Assert.Equal("无此人员", msg);
            Assert.Equal(-2, JsonHelper.parseCenterRtnValue(JObject.Parse("{\"errorCode\":-1,\"errorMessage\":\"平台异常\"}"), out msg));
            Assert.Equal("平台异常", msg);

            // The platform parser keys on errorCode, with errorMessage as the text.
            Assert.Equal(0, JsonHelper.parseIrisRtnValue(JObject.Parse("{\"errorCode\":0,\"errorMessage\":\"\",\"result\":{}}"), out msg));
            Assert.Equal(-1, JsonHelper.parseIrisRtnValue(JObject.Parse("{\"errorCode\":-1,\"errorMessage\":\"未登记\"}"), out msg));
            Assert.Equal("未登记", msg);

            // The mobile-pay parser keys on the success boolean. On success, msg carries the reply
            // itself, which is why it contains payOrdId.
            Assert.Equal(0, JsonHelper.parseMPRtnValue(JObject.Parse("{\"success\":true,\"payOrdId\":\"1\"}"), out msg));
            Assert.Contains("payOrdId", msg);
            Assert.Equal(-1, JsonHelper.parseMPRtnValue(JObject.Parse("{\"success\":false,\"message\":\"订单不存在\"}"), out msg));
            Assert.Equal("订单不存在", msg);

            // The one-code-pay parser compares code as a string, so "0" means success.
            Assert.Equal(0, JsonHelper.parseOneCodePayRtnValue(JObject.Parse("{\"code\":\"0\",\"data\":{\"encData\":\"AB\"}}"), out msg));
            Assert.Equal(-1, JsonHelper.parseOneCodePayRtnValue(JObject.Parse("{\"code\":\"1\",\"message\":\"未签约\"}"), out msg));
            Assert.Equal("未签约", msg);
        }

        [Fact]
        public void CenterMessageCarriesHeaderFromGlobalAndRoutesWorkInjury()
        {
            Global.inf.hospitalNO = "H11010100001";
            Global.inf.hospitalName = "测试医院";
            Global.inf.areaCode = "110100";
            Global.user.ID = "U01";
            Global.user.name = "收款员";
            Global.user.type = "1";
            Global.curEvt.signno = "S0001";
            Global.pat.insuplc_admdvs = "110105";
            Global.pat.isWorkInjury = false;

            JObject jo = JObject.Parse(JsonHelper.setCenterInpar("1101", "{\"data\":{\"psn_no\":\"P0001\"}}"));
            Assert.Equal("1101", (string)jo["infno"]);
            // msgid is prefixed with Global.inf.hospitalNO.
            Assert.StartsWith("H11010100001", (string)jo["msgid"]);
            // The treatment area comes from Global.inf.areaCode, while insuplc_admdvs comes from
            // Global.pat, so the two can differ as here.
            Assert.Equal("110100", (string)jo["mdtrtarea_admvs"]);
            Assert.Equal("110105", (string)jo["insuplc_admdvs"]);
            Assert.Equal("YBXT", (string)jo["recer_sys_code"]);
            Assert.Equal("U01", (string)jo["opter"]);
            Assert.Equal("测试医院", (string)jo["fixmedins_name"]);
            Assert.Equal("S0001", (string)jo["sign_no"]);
            // The input string is embedded as a JSON object under "input", not as a quoted string.
            Assert.Equal("P0001", (string)jo["input"]["data"]["psn_no"]);

            Global.pat.isWorkInjury = true;
            jo = JObject.Parse(JsonHelper.setCenterInpar("1101", "{}"));
            // The flag is put back before the assertion, so a failing assertion cannot leave
            // work-injury routing on for other tests.
            Global.pat.isWorkInjury = false;
            Assert.Equal("GGS", (string)jo["recer_sys_code"]);
        }

        [Fact]
        public void UnreachableCentreAnswersJsonWithInfcodeMinusOne()
        {
            // Port 0 lets the OS pick a free port. Stopping the listener at once leaves a port
            // with nothing listening, so the connection is refused.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Global.inf.centerURL = "http://127.0.0.1:" + port + "/center";
            Global.curEvt.enabledDebug = false;

            // The transport failure comes back as a reply JObject rather than an exception, and
            // the parser reads it as -1 with a non-empty message.
            JObject jo = new InvokeHelper().invokeCenterService("9001", "{\"infno\":\"9001\"}");
            string msg;
            Assert.Equal(-1, JsonHelper.parseCenterRtnValue(jo, out msg));
            Assert.NotEqual("", msg);
        }

        [Fact]
        public void CloudImageRefusesUnsupportedInfno()
        {
            // An infno the service does not support yields errorCode -1, with the infno in the
            // message.
            JObject jo = new CloudImageService().Execute("19999", new JObject { ["rcd_num"] = 1 });
            Assert.Equal(-1, (int)jo["errorCode"]);
            Assert.Contains("19999", (string)jo["errorMessage"]);
        }

        [Fact]
        public void MobilePayCryptoRoundTripAndTamperedBodyFailsVerify()
        {
            // A fresh SM2 key pair is made on curve sm2p256v1 each run. The private key is passed
            // as the hex of D, and the public key as the hex of the uncompressed point.
            X9ECParameters x9 = GMNamedCurves.GetByName("sm2p256v1");
            ECKeyPairGenerator gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(new ECDomainParameters(x9.Curve, x9.G, x9.N, x9.H), new SecureRandom()));
            AsymmetricCipherKeyPair kp = gen.GenerateKeyPair();
            string privateKey = ((ECPrivateKeyParameters)kp.Private).D.ToString(16);
            string publicKey = Hex.ToHexString(((ECPublicKeyParameters)kp.Public).Q.GetEncoded(false));
            EncryptHelper helper = new EncryptHelper("APP001", "SECRET001", publicKey, privateKey);

            string data = "{\"payOrdId\":\"ORD1\",\"feeSumamt\":12.50,\"psnName\":\"张三\"}";
            string ret = "";
            // The encrypted body carries appId, encData and signData, and has no plain "data"
            // field.
            JObject body = JObject.Parse(helper.encrypt(data, ref ret));
            Assert.Equal("APP001", (string)body["appId"]);
            Assert.Null(body["data"]);
            // Decrypting encData gives back the exact input string.
            Assert.Equal(data, helper.decrypt((string)body["encData"]));

            string signData = (string)body["signData"];
            // The body is rebuilt the way the receiving side sees it: cipher text and signature
            // are removed and the decrypted data is put in their place.
            body.Remove("encData");
            body.Remove("signData");
            // as InvokeHelper.invokeMPService reads the decrypted data: amounts as decimals
            body.Add("data", JsonConvert.DeserializeObject<JObject>(data, new JsonSerializerSettings { FloatParseHandling = FloatParseHandling.Decimal }));
            // The untampered body verifies against the signature produced by encrypt.
            Assert.True(helper.verify(body, signData));

            // Changing one amount (12.50 to 1.25) makes verify fail, so the signature covers the
            // contents of data.
            body["data"]["feeSumamt"] = 1.25m;
            Assert.False(helper.verify(body, signData));
        }

        [Fact]
        public void ProgressDialogShowAsyncShowsTheForm()
        {
            using (ProgressDialog dialog = new ProgressDialog())
            {
                dialog.ShowAsync();
                // ShowAsync has made the form visible by the time it returns.
                Assert.True(dialog.Visible);
            }
        }

        [Fact]
        public void ProgressDialogTakesTheTotalFromTheWorkerOnItsOwnThread()
        {
            using (ProgressDialog dialog = new ProgressDialog())
            {
                // Show on the test thread makes this thread the one that owns the dialog's window.
                dialog.Show();
                // as DataLoader sets the total from its worker once the dialog shows
                int uiThread = Thread.CurrentThread.ManagedThreadId, touchedOn = 0;
                // Invalidated is raised on the thread that touched the progress bar, so the
                // handler records which thread that was.
                dialog.Controls.OfType<ProgressBar>().Single().Invalidated += (s, e) => touchedOn = Thread.CurrentThread.ManagedThreadId;
                Thread worker = new Thread(() => dialog.SetProgress(5));
                worker.Start();
                while (!worker.Join(20)) Application.DoEvents();
                // The bar was updated on the dialog's own thread, not on the worker's.
                Assert.Equal(uiThread, touchedOn);
            }
        }
    }
}
