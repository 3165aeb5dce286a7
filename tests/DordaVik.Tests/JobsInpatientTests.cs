/*
 * Runs the inpatient HIS jobs of admission 2201 through InsuBusiness and checks their effect in
 * three places: the platform's fee and settlement records read through MIIrisServices, the
 * centre's pre-settlement, balance and feedback services, and the answers HIS gets. Job builds
 * each input from the template, with the bill and the current admission object as defaults.
 * mdtrtId, set by Admit, ties every later call to the stay. Dialog answers are queued before each
 * job, and the finally blocks leave the person with no open stay or centre settlement for the next
 * test.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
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
    /// The inpatient jobs of admission 2201 through InsuBusiness, as HIS calls them: fee upload Z3/Z3C,
    /// pre-settlement Z4/Z4C, discharge settlement Z5 and its reversal Z5C, and the analysis they run when it is on.
    /// Every test admits the stay (Z1, Z2) and closes it (Z2C) in a finally.
    /// </summary>
    [Collection("servers")]
    public class JobsInpatientTests
    {
        readonly InsuBusiness insu = new InsuBusiness();
        readonly MIIrisServices mIS = new MIIrisServices();
        /// <summary>
        /// Empty until Admit reads the stay id from Global.pat. AdmObj and the centre helpers read
        /// it each time they are called.
        /// </summary>
        string mdtrtId = "", msg;

        /// <summary>
        /// setl_id defaults to empty; the reversal tests pass the id that HIS sends.
        /// </summary>
        JObject AdmObj(string setlId = "") => new JObject
        {
            ["admID"] = 2201, ["psn_no"] = "P0001", ["mdtrt_id"] = mdtrtId, ["insuplc_admdvs"] = "110100", ["psn_name"] = "张三",
            ["disDateTime"] = "2024-05-12 10:00:00", ["setl_id"] = setlId,
        };
        static JObject Bill() => new JObject { ["admID"] = 2201, ["billID"] = "B2201" };
        static JObject Centre(string infno, JObject data) => new InvokeHelper().invokeCenterService(infno, JsonHelper.setCenterInpar(infno, new JObject { ["data"] = data }));

        /// <summary>
        /// Without param or adm, the job gets the bill and the current admission object.
        /// </summary>
        JObject Job(Func<string, string> method, string type, JObject param = null, JObject adm = null) =>
            JObject.Parse(method(Jobs.Input(type, param ?? Bill(), adm ?? AdmObj())));

        /// <summary>Card (Z1) and inpatient registration (Z2), as HIS does before the fee jobs.</summary>
        void Admit()
        {
            DialogHelper.Reset();
            insu.Init(Jobs.Input("Init", new JObject()));
            // Certificate type index 1 with the same ID number that Balance queries.
            DialogHelper.Answer<ChooseCardNew>(f => { f.cbxCertType.SelectedIndex = 1; f.tbCertNO.Text = "110101198001011234"; });
            DialogHelper.Answer<PatientInsuInfo>(null);
            JObject pat = JObject.Parse(insu.GetPatientInfo(Jobs.Input("Z1", new JObject())));
            Assert.Equal(0, (int)pat["errorCode"]);
            DialogHelper.Answer<OutpatientRegistration>(null);
            // The Z1 result is handed to registration as patientInfo.
            JObject reg = JObject.Parse(insu.Register(Jobs.Input("Z2", new JObject { ["admID"] = 2201, ["billID"] = "B2201", ["patientInfo"] = pat["result"] })));
            Assert.Equal("登记成功", (string)reg["errorMessage"]);
            mdtrtId = Global.pat.mdtrtID;
        }

        /// <summary>Cancels the stay (Z2C) so the person has no open inpatient stay afterwards.</summary>
        string CloseStay() => (string)Job(insu.Register, "Z2C", new JObject { ["admID"] = 2201, ["psn_no"] = "P0001", ["mdtrt_id"] = mdtrtId })["errorMessage"];

        JObject SumFee()
        {
            // getSumFee reads the admission and the stay from Global.pat, which the jobs change,
            // so both are set first.
            Global.pat.adm_Dr = 2201;
            Global.pat.mdtrtID = mdtrtId;
            Assert.Equal(0, mIS.getSumFee(out msg));
            return (JObject)JObject.Parse(msg)["data"];
        }

        JObject CentrePreSettlement() => Centre("2303", new JObject { ["mdtrt_id"] = mdtrtId, ["psn_no"] = "P0001" });

        /// <summary>
        /// The account balance of the first insurance record, read at the centre by ID number.
        /// </summary>
        static decimal Balance() => (decimal)Centre("1101", new JObject { ["mdtrt_cert_type"] = "02", ["mdtrt_cert_no"] = "110101198001011234" })["output"]["insuinfo"][0]["balc"];

        /// <summary>
        /// Ordered by ID, so the original settlement row comes before its reversal row.
        /// </summary>
        JArray PlatformSettlements() => (JArray)mIS.QuerySettlementInfo(new JObject { ["sqlStr"] =
            "SELECT * FROM BS_MedInsuSettlement WHERE Adm_Dr='2201' AND MdtrtID='" + mdtrtId + "' ORDER BY ID" })["result"]["data"];

        [Fact]
        public void FeeUploadClearsEarlierUploadsAndItsCancellationDeletesThemEverywhere()
        {
            Admit();
            try
            {
                // the second upload of the same HIS fees passes only because the first was cleared (the centre refuses a repeated feedetl_sn)
                for (int i = 0; i < 2; i++)
                {
                    DialogHelper.Answer<FeeUpload>(null);
                    Assert.Equal("住院费用上传成功", (string)Job(insu.FeeUpload, "Z3")["errorMessage"]);
                }
                JObject sum = SumFee();
                // There were two uploads, yet there are 5 fees totalling 740, so the second upload
                // replaced the first. The centre's pre-settlement sees the same 740.
                Assert.Equal(5, (int)sum["Count"]);
                Assert.Equal(740m, (decimal)sum["Sumamt"]);
                Assert.Equal(740m, (decimal)CentrePreSettlement()["output"]["setlinfo"]["medfee_sumamt"]);

                Assert.Equal("住院费用上传取消成功", (string)Job(insu.FeeUpload, "Z3C")["errorMessage"]);
                Assert.Equal(0, (int)SumFee()["Count"]);
                // After the cancel the centre has no fees to pre-settle.
                Assert.Contains("请先上传费用明细", (string)CentrePreSettlement()["err_msg"]);
            }
            finally
            {
                CloseStay();
            }
        }

        [Fact]
        public void DischargeSettlementSettlesEverywhereAndItsReversalUndoesIt()
        {
            Admit();
            // Cleared only once the stay has been closed inside the test, so the finally does not
            // close it a second time.
            bool open = true;
            try
            {
                DialogHelper.Answer<FeeUpload>(null);
                Assert.Equal(0, (int)Job(insu.FeeUpload, "Z3")["errorCode"]);
                // The balance before settlement, for comparison after the reversal.
                decimal balc = Balance();

                DialogHelper.Answer<OutpatientRegistration>(null);
                DialogHelper.Answer<SettlementInfo>(null);
                Assert.Equal("预结算成功", (string)Job(insu.Settlement, "Z4")["errorMessage"]);
                // The pre-settlement split adds up to the uploaded 740.
                Assert.Equal(740m, Global.Set.ybAmt + Global.Set.psnAcctAmt + Global.Set.psnCashAmt);
                Assert.Equal(-100, (int)Job(insu.Settlement, "Z4C")["errorCode"]);

                DialogHelper.Answer<OutpatientRegistration>(null);
                DialogHelper.Answer<SettlementInfo>(null);
                JObject setl = Job(insu.Settlement, "Z5");
                Assert.Equal("结算成功", (string)setl["errorMessage"]);
                JObject info = (JObject)setl["result"]["output"]["setlinfo"];
                string setlId = (string)info["setl_id"];
                Assert.Equal(setlId, (string)setl["result"]["hisInsuInfo"]["setl_id"]);
                // HIS gets both the centre's setl_id and a settlement id of its own that starts
                // with HJS.
                Assert.StartsWith("HJS", (string)setl["result"]["hisInsuInfo"]["hisSettlID"]);
                // A positive account payment makes the balance comparison after the reversal
                // meaningful, because the reversal must return that amount.
                Assert.True((decimal)info["acct_pay"] > 0);
                JToken row = PlatformSettlements().Single();
                Assert.Equal(setlId, (string)row["SettlementID"]);
                Assert.Equal(1, (int)row["ValidFlag"]);

                // HIS sends another settlement id: the platform's record decides what is reversed
                JObject rev = Job(insu.Settlement, "Z5C", null, AdmObj("ST-HIS-OTHER"));
                Assert.Equal("取消结算成功", (string)rev["errorMessage"]);
                Assert.Contains("可能存在HIS单边账", (string)rev.SelectToken("result.errorMessage"));
                Assert.Equal(balc, Balance());
                JArray rows = PlatformSettlements();
                // The original row (bill type 1) is invalidated, and a reversal row with bill type
                // -1 is added, also with ValidFlag 0.
                Assert.Equal(new[] { "1:0", "-1:0" }, rows.Select(r => r["BillType"] + ":" + r["ValidFlag"]));
                // The reversal also deletes the stay's uploaded fees.
                Assert.Equal(0, (int)SumFee()["Count"]);
                // discharge (2405) and the HIS settlement are undone, else the centre and HIS would refuse this
                Assert.Equal("取消医保登记成功", CloseStay());
                open = false;
            }
            finally
            {
                if (open) CloseStay();
            }
        }

        [Fact]
        public void ReversalCancelsTheHisSettlementWhenTheCentreKeepsTheDischarge()
        {
            Admit();
            // Holds the centre's own settlement id while that settlement stands, so the finally
            // can reverse it and the discharge.
            string other = "";
            bool open = true;
            try
            {
                DialogHelper.Answer<FeeUpload>(null);
                Assert.Equal(0, (int)Job(insu.FeeUpload, "Z3")["errorCode"]);
                DialogHelper.Answer<OutpatientRegistration>(null);
                DialogHelper.Answer<SettlementInfo>(null);
                JObject setl = Job(insu.Settlement, "Z5");
                Assert.Equal("结算成功", (string)setl["errorMessage"]);
                // a later fee of the stay settled at the centre on its own: while it stands the centre refuses 2405
                JObject fee = new JObject { ["feedetl_sn"] = "F2201-LATE", ["mdtrt_id"] = mdtrtId, ["psn_no"] = "P0001", ["med_list_codg"] = "002502010010000", ["cnt"] = 1, ["pric"] = 20 };
                // The late fee is uploaded (2301) and settled (2304) directly at the centre,
                // without HIS or the platform.
                Assert.Equal(0, (int)new InvokeHelper().invokeCenterService("2301", JsonHelper.setCenterInpar("2301", new JObject { ["feedetail"] = new JArray(fee) }))["infcode"]);
                other = (string)Centre("2304", new JObject { ["mdtrt_id"] = mdtrtId, ["psn_no"] = "P0001" })["output"]["setlinfo"]["setl_id"];

                // This time HIS sends the settlement id that the platform holds.
                JObject rev = Job(insu.Settlement, "Z5C", null, AdmObj((string)setl["result"]["output"]["setlinfo"]["setl_id"]));
                Assert.Equal("取消结算成功", (string)rev["errorMessage"]);
                // The settlement is reversed, but the nested message reports that the discharge
                // could not be cancelled.
                Assert.Contains("取消出院登记失败", (string)rev.SelectToken("result.errorMessage"));
                // once the centre's own settlement and the discharge are undone the stay closes, which HIS refuses while it is settled
                Assert.Equal(0, (int)Centre("2305", new JObject { ["setl_id"] = other })["infcode"]);
                // Emptied so the finally does not reverse this settlement again.
                other = "";
                Assert.Equal(0, (int)Centre("2405", new JObject { ["mdtrt_id"] = mdtrtId })["infcode"]);
                Assert.Equal("取消医保登记成功", CloseStay());
                open = false;
            }
            finally
            {
                // Each cleanup call gets both setl_id and mdtrt_id, so one input serves both 2305
                // and 2405.
                if (other != "") foreach (string f in new[] { "2305", "2405" }) Centre(f, new JObject { ["setl_id"] = other, ["mdtrt_id"] = mdtrtId });
                if (open) CloseStay();
            }
        }

        [Fact]
        public void WithAnalysisOnFeeUploadAndSettlementShowTheCentresWarningsAndTheFeedbackIsStored()
        {
            string ini = Path.Combine(Global.curEvt.path, "INSUConfigure.ini"), text = File.ReadAllText(ini);
            // Analysis is switched on in the ini file. The finally restores the file and clears
            // the in-memory flag.
            File.WriteAllText(ini, text.Replace("isOpenAnalysis=0", "isOpenAnalysis=1"));
            try
            {
                // Admit runs inside the try, so the ini file is restored even if admission fails.
                Admit();
                DataTable shown = null;
                JArray sent = null;
                // 3101 before the upload: the HIS order YP0002 x30 breaks the quantity rule; the cashier picks 继续执行 and gives a reason
                DialogHelper.Answer<PreAndInProcessAnalysisForm>(f =>
                {
                    // A copy of the table, so the rows can still be checked after the form has
                    // closed.
                    shown = ((DataTable)f.dgvWarns.DataSource).Copy();
                    // The handling combo is edited through the grid's editing control, as a
                    // cashier would. Its first entry yields dspo_way 1, as checked below.
                    f.dgvWarns.CurrentCell = f.dgvWarns.Rows[0].Cells["dspo_way"];
                    f.dgvWarns.BeginEdit(false);
                    ((ComboBox)f.dgvWarns.EditingControl).SelectedIndex = 0;
                    f.dgvWarns.EndEdit();
                    f.dgvWarns.Rows[0].Cells["dspo_way_rea"].Value = "病情需要";
                    // jaWarns is read when the form closes, which captures the handling the form
                    // sends back.
                    f.FormClosed += (s, e) => sent = f.jaWarns;
                });
                DialogHelper.Answer<FeeUpload>(null);
                Assert.Equal("住院费用上传成功", (string)Job(insu.FeeUpload, "Z3")["errorMessage"]);
                DataRow warn = shown.Rows.Cast<DataRow>().Single();
                Assert.Equal("头孢克肟片数量30超过限定数量10", warn["vola_cont"]);
                Assert.Equal("1", (string)sent.Single()["dspo_way"]);
                // The centre refuses a second feedback for the same warning, which shows the first
                // feedback was stored.
                JObject again = Centre("3103", new JObject { ["warn_type"] = 1, ["warns"] = new JArray(new JObject { ["warn_rslt_id"] = warn["warn_rslt_id"].ToString(), ["dspo_way"] = "1" }) });
                Assert.Contains("已反馈", (string)again["err_msg"]);

                // 3102 before the discharge settlement, over the uploaded fees; cancelling it stops the settlement
                shown = null;
                // Cancelling the 3102 form makes Z5 return -1.
                DialogHelper.Answer<PreAndInProcessAnalysisForm>(f => shown = ((DataTable)f.dgvWarns.DataSource).Copy(), DialogResult.Cancel);
                Assert.Equal(-1, (int)Job(insu.Settlement, "Z5")["errorCode"]);
                Assert.Equal("头孢克肟片数量30超过限定数量10", shown.Rows.Cast<DataRow>().Single()["vola_cont"]);
                // One of the messages names interface 【3102】.
                Assert.Contains(DialogHelper.Messages, m => m.Contains("【3102】"));
            }
            finally
            {
                File.WriteAllText(ini, text);
                Global.curEvt.ext.isOpenAnalysis = false;
                // CloseStay runs even if Admit failed, and its answer is ignored.
                CloseStay();
            }
        }
    }
}
