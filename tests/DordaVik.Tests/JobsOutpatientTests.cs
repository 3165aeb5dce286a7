/*
 * Runs the outpatient settlement jobs for admission 1301 through InsuBusiness.Settlement, with
 * every dialog answered in advance. M5 builds a settlement from scripted cashier answers. M5C
 * cancels a settlement using the MdtrtID and SettlementID read back from the platform's settlement
 * rows; it can also be pointed at another centre URL to simulate a centre that is down or one that
 * answers with a fixed error. Most tests cancel what they settled before ending, so admission 1301
 * is free again. The mobile-pay test follows one order through creation, confirmation and refund,
 * and reads its state with M6CallBack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DordaVik.Business;
using DordaVik.Forms;
using DordaVik.Helper;
using DordaVik.Variables;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordaVik.Tests
{
    /// <summary>
    /// Outpatient settlement jobs through InsuBusiness.Settlement: M5 / M5C and the mobile-pay M6 family
    /// (admission 1301 of P0001).
    /// </summary>
    [Collection("servers")]
    public class JobsOutpatientTests
    {
        readonly InsuBusiness insu = new InsuBusiness();
        /// <summary>
        /// Shared params for every job in this class. All tests work on the same admission, which
        /// is why each settlement is cancelled again.
        /// </summary>
        static readonly JObject adm = new JObject { ["admID"] = 1301, ["recordID"] = "R1301", ["billID"] = "B1301" };

        public JobsOutpatientTests()
        {
            DialogHelper.Reset();
            insu.Init(Jobs.Input("Init", new JObject()));
        }

        /// <summary>
        /// The centre balance from function 1101. It must be back to its earlier value after M5C.
        /// </summary>
        static decimal Balance() => (decimal)new InvokeHelper().invokeCenterService("1101", JsonHelper.setCenterInpar("1101",
            new JObject { ["data"] = new JObject { ["mdtrt_cert_type"] = "02", ["mdtrt_cert_no"] = "110101198001011234" } }))["output"]["insuinfo"][0]["balc"];

        /// <summary>The platform's settlement rows of admission 1301 that match the condition.</summary>
        static JArray Settlements(string where) => (JArray)new MIIrisServices().QuerySettlementInfo(new JObject
        {
            ["sqlStr"] = "SELECT SettlementID, MdtrtID, ValidFlag, BillType, CancelSettlementID FROM BS_MedInsuSettlement WHERE Adm_Dr = 1301 AND " + where
        })["result"]["data"];

        /// <summary>M5 answered as a cashier: voucher, insurance record, registration, fee upload, settlement.</summary>
        JObject M5(bool oneCodePay)
        {
            // Index 0 is certificate type 01 with a voucher token, and index 1 is type 02 with an
            // ID number. This matches Card in the registration tests, which maps type n to index
            // n−1.
            DialogHelper.Answer<ChooseCardNew>(f => { f.cbxCertType.SelectedIndex = oneCodePay ? 0 : 1; f.tbCertNO.Text = oneCodePay ? "ECT0001" : "110101198001011234"; });
            DialogHelper.Answer<PatientInsuInfo>(null);
            // The personal account is used only for the card-number path. One-code pay leaves it
            // unchecked.
            DialogHelper.Answer<OutpatientRegistration>(f => { f.dblkcbxMedicalType.Text = "普通门诊"; f.chkAcctUsedFlag.Checked = !oneCodePay; });
            DialogHelper.Answer<FeeUpload>(null);
            DialogHelper.Answer<SettlementInfo>(f => f.chkOneCodePay.Checked = oneCodePay);
            return JObject.Parse(insu.Settlement(Jobs.Input("M5", adm)));
        }

        /// <summary>
        /// The cancellation needs the person number, mdtrt_id and setl_id in insuAdmObj. setl is a
        /// row from Settlements, so the field names are the column names.
        /// </summary>
        JObject M5C(JObject setl, string centerUrl = null)
        {
            JObject input = JObject.Parse(Jobs.Input("M5C", adm, new JObject
            {
                ["psn_no"] = "P0001", ["mdtrt_id"] = setl["MdtrtID"], ["setl_id"] = setl["SettlementID"], ["insuplc_admdvs"] = "500103"
            }));
            // Overrides the centre address only inside this job's interfaceinfo, so other jobs
            // still reach the real centre.
            if (centerUrl != null) input["interfaceinfo"]["CenterURL"] = centerUrl;
            return JObject.Parse(insu.Settlement(input.ToString()));
        }

        [Fact]
        public void SettlementPaysFromTheAccountAndItsCancellationReversesIt()
        {
            decimal before = Balance();
            JObject rtn = M5(false);
            Assert.True((int)rtn["errorCode"] == 0, rtn.ToString());
            JObject info = (JObject)rtn["result"]["output"]["setlinfo"];
            // A positive acct_pay shows that part of the bill was paid from the personal account.
            Assert.True((decimal)info["acct_pay"] > 0);
            Assert.Equal((string)info["setl_id"], (string)rtn["result"]["hisInsuInfo"]["setl_id"]);
            JArray rows = Settlements("SettlementID = '" + info["setl_id"] + "'");
            Assert.Equal(1, (int)rows.Single()["ValidFlag"]);

            // rows[0] is the settlement row just checked, and it carries the MdtrtID and
            // SettlementID that M5C reads.
            rtn = M5C((JObject)rows[0]);
            Assert.True((int)rtn["errorCode"] == 0, rtn.ToString());
            Assert.Equal(before, Balance());
            rows = Settlements("SettlementID = '" + info["setl_id"] + "' ORDER BY ID");
            // Ordered by ID, the original row is now invalid (1/0) and is followed by a reversal
            // row with BillType -1 under the same SettlementID.
            Assert.Equal(new[] { "1/0", "-1/0" }, rows.Select(r => r["BillType"] + "/" + r["ValidFlag"]));
            // A centre cancellation gives the reversal a CancelSettlementID beginning with ST;
            // compare this with YC after the forced cancellation below.
            Assert.StartsWith("ST", (string)rows[1]["CancelSettlementID"]);
        }

        [Fact]
        public void SettlementStopsWithTheCentresReasonWhenItRefusesTheRegistration()
        {
            Assert.True((int)M5(false)["errorCode"] == 0);
            // The settled row is kept so the finally block can cancel it whatever the second M5
            // does.
            JObject setl = (JObject)Settlements("BillType = 1 AND ValidFlag = 1").Single();
            try
            {
                // admission 1301 is still registered at the centre, so 2201 is refused and nothing goes on from there
                JObject rtn = M5(false);
                // The second M5 must fail with -1 and carry the centre's reason that a valid
                // registration already exists.
                Assert.Equal(-1, (int)rtn["errorCode"]);
                Assert.Contains("已存在有效的挂号信息", (string)rtn["errorMessage"]);
            }
            finally
            {
                M5C(setl);
            }
        }

        [Fact]
        public void OneCodePayAndTheForcedCancellationWhenTheCentreIsDown()
        {
            JObject rtn = M5(true);
            Assert.True((int)rtn["errorCode"] == 0, rtn.ToString());
            // With one-code pay the answer includes pay information with channel WECHAT and a
            // non-empty authcode.
            Assert.Equal("WECHAT", (string)rtn["result"]["payInfo"]["paywCode"]);
            Assert.NotEqual("", (string)rtn["result"]["payInfo"]["authcode"]);
            JObject setl = (JObject)Settlements("BillType = 1 AND ValidFlag = 1").Single();

            // The cashier answers No to the forced-cancellation question, so the job fails with -1
            // after asking that question.
            DialogHelper.MessageAnswer = DialogResult.No;
            // The test expects this centre URL to be unreachable.
            rtn = M5C(setl, "http://127.0.0.1:1/center");
            Assert.Equal(-1, (int)rtn["errorCode"]);
            Assert.Contains(DialogHelper.Messages, m => m.Contains("是否强制撤销HIS结算信息"));

            DialogHelper.MessageAnswer = DialogResult.Yes;
            // With Yes, HIS is cancelled without the centre.
            rtn = M5C(setl, "http://127.0.0.1:1/center");
            Assert.True((int)rtn["errorCode"] == 0, rtn.ToString());
            // The reversal row then carries YC as its CancelSettlementID instead of a centre ST
            // number.
            Assert.Equal("YC", (string)Settlements("BillType = -1 AND SettlementID = '" + setl["SettlementID"] + "'").Single()["CancelSettlementID"]);

            // 中心恢复后再撤销：中心结算、费用和登记撤销，HIS已无可撤销的结算
            rtn = M5C(setl);
            // The centre part still succeeds, but HIS has nothing left to cancel, so the message
            // reports the HIS settlement cancellation.
            Assert.Contains("取消HIS结算信息", (string)rtn["errorMessage"]);
        }

        [Fact]
        public void RepeatedCancellationFindsTheRefundWhenTheCentresReasonHasAPrefix()
        {
            Assert.True((int)M5(false)["errorCode"] == 0);
            JObject setl = (JObject)Settlements("BillType = 1 AND ValidFlag = 1").Single();
            // The first cancellation succeeds normally; the second one below repeats it against a
            // stub centre.
            Assert.True((int)M5C(setl)["errorCode"] == 0);

            // HIS sends the cancellation again, to a centre that puts the function number before its reason
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/center/";
            probe.Stop();
            using (var centre = new HttpListener())
            {
                centre.Prefixes.Add(url);
                centre.Start();
                // Answers every request with the same infcode -1 body, whose err_msg begins with
                // the bracketed function number. The loop stops only when GetContext fails after
                // the listener is closed at the end of the using block.
                Task.Run(() =>
                {
                    byte[] body = Encoding.UTF8.GetBytes("{\"infcode\":-1,\"err_msg\":\"[2208]获取到的就诊信息为无效状态，不能办理结算撤销业务\"}");
                    while (true)
                        using (HttpListenerResponse answer = centre.GetContext().Response) answer.OutputStream.Write(body, 0, body.Length);
                });
                // the platform holds the refund, so the cashier is offered the HIS refund alone
                DialogHelper.MessageAnswer = DialogResult.Yes;
                JObject rtn = M5C(setl, url);
                // Even though the centre refused, the platform already holds the refund, so the
                // job ends with 0 and a message that the refund succeeded at the centre but not at
                // HIS.
                Assert.Equal(0, (int)rtn["errorCode"]);
                Assert.Contains("已成功退费但在HIS未成功退费", (string)rtn["errorMessage"]);
            }
        }

        [Fact]
        public void SettlementWithAnalysisShowsTheWarningsOfTheItems()
        {
            // The configuration file is edited on disk. Its original text is kept so the finally
            // block can restore it.
            string ini = Path.Combine(Global.curEvt.path, "INSUConfigure.ini"), text = File.ReadAllText(ini);
            List<string> warns = new List<string>();
            // answer is declared first so the lambda can queue itself again. That way, every
            // analysis dialog opened during M5 gets answered, not only the first.
            Action<PreAndInProcessAnalysisForm> answer = null;
            answer = f =>
            {
                foreach (DataGridViewRow r in f.dgvWarns.Rows)
                {
                    warns.Add(r.Cells["vola_cont"].Value + "");
                    r.Cells["dspo_way"].Value = "1";
                    r.Cells["dspo_way_rea"].Value = "病情需要";
                }
                DialogHelper.Answer(answer);
            };
            try
            {
                // Turns the analysis on through the ini file that Init-time configuration reads,
                // not through Global.curEvt.
                File.WriteAllText(ini, text.Replace("isOpenAnalysis=0", "isOpenAnalysis=1"));
                DialogHelper.Answer(answer);
                JObject rtn = M5(false);
                Assert.True((int)rtn["errorCode"] == 0, rtn.ToString());
                // Three warnings in total across all dialogs, each about exceeding the limited
                // quantity.
                Assert.Equal(3, warns.Count);
                Assert.All(warns, w => Assert.Contains("超过限定数量", w));
                // The settlement made with analysis is cancelled so admission 1301 is free again.
                Assert.Equal(0, (int)M5C((JObject)Settlements("BillType = 1 AND ValidFlag = 1").Single())["errorCode"]);
            }
            finally
            {
                File.WriteAllText(ini, text);
            }
        }

        [Fact]
        public void MobilePayIsPaidConfirmedQueriedAndRefunded()
        {
            // A first M6 without payAuthNo must be rejected with the missing-payAuthNo message.
            JObject bad = JObject.Parse(insu.Settlement(Jobs.Input("M6", adm, new JObject { ["psn_no"] = "P0001" })));
            Assert.Contains("缺少payAuthNo", (string)bad["errorMessage"]);
            // onlineYBFalg N marks a payment that is not online, which decides how much the refund
            // returns.
            JObject m6 = JObject.Parse(insu.Settlement(Jobs.Input("M6", adm, new JObject
            {
                ["payAuthNo"] = "AUTH-J3-1", ["psn_no"] = "P0001", ["psn_name"] = "张三", ["psn_cert_type"] = "01", ["certno"] = "110101198001011234",
                ["insutype"] = "310", ["med_type"] = "11", ["mdtrt_cert_type"] = "01", ["mdtrt_cert_no"] = "ECT0001", ["insuplc_admdvs"] = "500103",
                ["acct_used_flag"] = "1", ["onlineYBFalg"] = "N"
            })));
            Assert.True((int)m6["errorCode"] == 0, m6.ToString());
            string payOrdId = (string)m6["result"]["payOrdId"];
            JObject order = new JObject { ["payOrdId"] = payOrdId, ["onlineYBFalg"] = "N" };
            // Each state read uses a fresh InsuBusiness with an M6CallBack job and returns ordStas
            // of the order.
            Func<string> state = () => (string)JObject.Parse(new InsuBusiness().Settlement(Jobs.Input("M6CallBack", new JObject { ["payOrdId"] = payOrdId })))["result"]["ordStas"];

            JObject confirm = JObject.Parse(insu.Settlement(Jobs.Input("M6Confirm", adm, order)));
            Assert.True((int)confirm["errorCode"] == 0, confirm.ToString());
            string setlId = (string)confirm["result"]["setlinfo"]["setl_id"];
            // The confirmed settlement's fund payment must equal the fundPay promised when the
            // order was created.
            Assert.Equal((decimal)m6["result"]["fundPay"], (decimal)confirm["result"]["setlinfo"]["fund_pay_sumamt"]);
            Assert.Equal(1, (int)Settlements("SettlementID = '" + setlId + "'").Single()["ValidFlag"]);
            // State 6 after confirmation.
            Assert.Equal("6", state());

            JObject cancel = JObject.Parse(insu.Settlement(Jobs.Input("M6C", adm, order)));
            Assert.True((int)cancel["errorCode"] == 0, cancel.ToString());
            Assert.Equal("8", state());                      // 非联网支付只退医保部分
            // The refund also writes the invalid-plus-reversal pair on the platform, as M5C does.
            Assert.Equal(new[] { "1/0", "-1/0" }, Settlements("SettlementID = '" + setlId + "' ORDER BY ID").Select(r => r["BillType"] + "/" + r["ValidFlag"]));
        }
    }
}
