/*
 * Runs InsuBusiness entry points against the test servers: Init sign-in, the ProcessManager step
 * chain, and the kiosk inpatient flow of registration, cancellation, settlement and discharge
 * audit. The tests share Global state (curEvt, pat, user). In the kiosk test the steps must run in
 * order, because each call after a registration reads the mdtrtID that registration left in
 * Global.pat. Each DialogHelper.Answer is queued before the job that opens that dialog.
 */
using System;
using System.IO;
using DordaVik.Business.Core;
using DordaVik.Business.Core.SelfServiceMachine;
using DordaVik.Forms;
using DordaVik.Variables;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordaVik.Tests
{
    /// <summary>
    /// Shares the server fixture with the other job tests. xUnit does not run tests of one
    /// collection in parallel, which matters because they all change Global.
    /// </summary>
    [Collection("servers")]
    public class InsuBusinessTests
    {
        [Fact]
        public void InitSignsInOnceAtTheCentre()
        {
            // The template's base URL is redirected to the fixture's server, and its quoted "0001"
            // value is replaced.
            string input = File.ReadAllText(Path.Combine(ServerFixture.RepoRoot(), "examples", "HisHost", "init.json"))
                .Replace("http://127.0.0.1:18780", ServerFixture.BaseUrl).Replace("\"0001\"", "\"h7-init\"");
            // Clearing the sign number, user and business type makes the first Init sign in rather
            // than reuse a session left by another test.
            Global.curEvt.signno = "";
            Global.user.ID = "";
            Global.businessType = "";
            InsuBusiness insu = new InsuBusiness();

            JObject first = JObject.Parse(insu.Init(input));
            Assert.Equal("0", (string)first["errorCode"]);
            string signNo = (string)first.SelectToken("result.output.signinoutb.sign_no");
            Assert.False(string.IsNullOrEmpty(signNo));

            // The second Init still succeeds, but it returns no output and keeps the first sign
            // number, so the centre is signed in only once.
            JObject second = JObject.Parse(insu.Init(input));
            Assert.Equal("0", (string)second["errorCode"]);
            Assert.Null(second.SelectToken("result.output"));
            Assert.Equal(signNo, Global.curEvt.signno);
        }

        /// <summary>
        /// A chain step that records whether it ran. When ok is false it fails with its text as the
        /// message.
        /// </summary>
        class Step : AbstractProcess
        {
            public bool ran;
            readonly string text;
            readonly bool ok;
            public Step(bool ok, string text) { this.ok = ok; this.text = text; }
            public override CallResult Process(JObject input)
            {
                ran = true;
                outParam = text;
                return ok ? Success() : Exception(-1, "", outParam);
            }
        }

        [Fact]
        public void ChainStopsAtTheFirstFailingStep()
        {
            Step last = new Step(true, "{}");
            // The second step fails, so Run answers with its -1 and its message and never calls
            // the third step.
            string answer = new ProcessManager()
                .Add(new Step(true, "{\"a\":1}"))
                .Add(new Step(false, "未获取到有效的参保信息"))
                .Add(last)
                .Run(null);

            JObject jo = JObject.Parse(answer);
            Assert.Equal(-1, (int)jo["errorCode"]);
            Assert.Contains("未获取到有效的参保信息", (string)jo["errorMessage"]);
            Assert.False(last.ran);
        }
    
        [Fact]
        public void KioskRegistersCancelsAndSettlesAnInpatient()
        {
            InsuBusiness insu = new InsuBusiness();
            DialogHelper.Reset();
            JObject adm = new JObject { ["admID"] = 2001, ["cardType"] = "03", ["recordID"] = "R2001", ["billID"] = "B2001" };

            // The card dialog is answered with no callback.
            DialogHelper.Answer<ChooseCard>(null);
            Assert.Equal("登记成功", (string)JObject.Parse(insu.SelfServiceMachine(Jobs.Input("IPInReg", adm)))["errorMessage"]);
            // The cancel takes the mdtrtID that the registration left in Global.pat.
            JObject cancel = new JObject { ["admID"] = 2001, ["psn_no"] = "P0001", ["mdtrt_id"] = Global.pat.mdtrtID };
            Assert.Equal("取消医保登记成功", (string)JObject.Parse(insu.SelfServiceMachine(Jobs.Input("IPInRegCancel", cancel)))["errorMessage"]);

            // A second registration after the cancel opens the stay that the settlement runs on.
            DialogHelper.Answer<ChooseCard>(null);
            Assert.Equal("登记成功", (string)JObject.Parse(insu.SelfServiceMachine(Jobs.Input("IPInReg", adm)))["errorMessage"]);
            DialogHelper.Answer<ChooseCard>(null);
            JObject settl = JObject.Parse(insu.SelfServiceMachine(Jobs.Input("IPSettl", adm,
                new JObject { ["psn_no"] = "P0001", ["mdtrt_id"] = Global.pat.mdtrtID, ["psn_name"] = "张三", ["disDateTime"] = "2024-05-12 10:00:00" })));
            Assert.Equal(0, (int)settl["errorCode"]);
            string setlId = (string)settl.SelectToken("result.output.setlinfo.setl_id");
            Assert.False(string.IsNullOrEmpty(setlId));
            // The settlement id returned by the centre is also the one handed back to HIS in
            // hisInsuInfo.
            Assert.Equal(setlId, (string)settl.SelectToken("result.hisInsuInfo.setl_id"));

            int fees = 0;
            // The callback counts the audit form's fee rows while it is open; at least one row is
            // expected.
            DialogHelper.Answer<DischargeAudit>(f => fees = f.dgvFee.Rows.Count);
            Assert.Equal(0, (int)JObject.Parse(insu.SelfServiceMachine(Jobs.Input("DischargeAudit", adm)))["errorCode"]);
            Assert.True(fees > 0);
        }
    }
}
