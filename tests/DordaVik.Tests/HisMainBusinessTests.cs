/*
 * Runs HisMainBusiness, MIIrisServices and the management forms against the stub servers of the
 * "servers" collection. The constructor points the HIS, platform and centre addresses at
 * ServerFixture and gives each test a new Global.pat with a fresh admission number. The helpers
 * build on each other: Center wraps one centre call, Register opens a visit and stores its
 * mdtrt_id in Global.pat, Fee builds a fee line for that visit, Settle uploads two lines and
 * settles them, and Choose selects a bound grid row by a property value. Tests that change flags,
 * paths or mappings put them back in finally blocks.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DordaVik.Business;
using DordaVik.Forms;
using DordaVik.Forms.ElectronicSettlementCertificates;
using DordaVik.Helper;
using DordaVik.Variables;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordaVik.Tests
{
    /// <summary>
    /// HisMainBusiness rules and the management screens (STA, InsuBusiness) against the servers.
    /// </summary>
    [Collection("servers")]
    public class HisMainBusinessTests
    {
        /// <summary>
        /// Item codes used as med_list_codg in fee lines. Settle and the batch test expect the
        /// centre to accept all three.
        /// </summary>
        const string Amoxicillin = "XJ01CAA040A001010100001", BloodTest = "002502010010000", Infusion = "001203000010000";
        /// <summary>
        /// The counter is static, so it keeps counting across test instances; xUnit builds a new
        /// instance for each test. Every test therefore gets a distinct adm_Dr, and from it a
        /// distinct ipt_otp_no.
        /// </summary>
        static int nextAdm = 880000;
        readonly HisMainBusiness hBus = new HisMainBusiness();
        readonly MIIrisServices mIS = new MIIrisServices();
        readonly InvokeHelper invoker = new InvokeHelper();
        /// <summary>
        /// Shared out target for the calls' messages; each call overwrites it.
        /// </summary>
        string msg;

        public HisMainBusinessTests()
        {
            // The chained assignment gives HIS and the platform the same base URL, and they are
            // told apart by the url path set below.
            Global.hisConfig.ip = Global.insuConfig.ip = ServerFixture.BaseUrl;
            Global.hisConfig.url = "his";
            Global.insuConfig.url = "insu";
            Global.inf.hospitalDr = 1;
            Global.inf.interfaceDr = 1;
            Global.inf.hospitalNO = "H50010300001";
            Global.inf.hospitalName = "渝中示范医院";
            Global.inf.areaCode = "500103";
            Global.inf.centerURL = ServerFixture.BaseUrl + "/center";
            Global.curEvt.enabledDebug = false;
            Global.user.ID = "H8";
            Global.pat = new Patients { psn_no = "P0001", insuplc_admdvs = "110100", adm_Dr = ++nextAdm, admType = 1 };
            // Clears dialog answers and messages that an earlier test may have left behind.
            DialogHelper.Reset();
        }

        /// <summary>
        /// setCenterInpar reads the header from Global, so Global.pat must be set before any call.
        /// </summary>
        JObject Center(string infno, JObject input) => invoker.invokeCenterService(infno, JsonHelper.setCenterInpar(infno, input));

        /// <summary>Outpatient registration at the centre only; the visit becomes Global.pat's.</summary>
        string Register()
        {
            JObject rtn = Center("2201", new JObject { ["data"] = new JObject { ["psn_no"] = Global.pat.psn_no, ["insutype"] = "310", ["ipt_otp_no"] = "H8-" + Global.pat.adm_Dr } });
            // The assignment both stores the new mdtrt_id in Global.pat for the later Fee lines
            // and returns it.
            return Global.pat.mdtrtID = JsonHelper.getDestValue(rtn, "output.data.mdtrt_id");
        }

        /// <summary>
        /// The line total is cnt times pric, for example 2 × 12.5m = 25. validFlag defaults to "Y",
        /// and "N" marks a line that is kept but not sent.
        /// </summary>
        JObject Fee(string sn, string code, decimal cnt, decimal pric, string valid = "Y") => new JObject
        {
            ["feedetl_sn"] = sn, ["mdtrt_id"] = Global.pat.mdtrtID, ["psn_no"] = Global.pat.psn_no, ["med_list_codg"] = code, ["medins_list_codg"] = code,
            ["cnt"] = cnt, ["pric"] = pric, ["det_item_fee_sumamt"] = cnt * pric, ["fee_ocur_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["validFlag"] = valid,
        };

        /// <summary>A visit with two fee lines settled at the centre (2207); saved on the platform too unless centreOnly.</summary>
        string Settle(bool centreOnly = false)
        {
            Register();
            // A batch size of 10 sends both lines at once. 25 + 20 = 45 is the medfee_sumamt
            // settled below.
            Assert.Equal(0, hBus.uploadFeeToCenter("2204", 10, new JArray(Fee("A", Amoxicillin, 2, 12.5m), Fee("B", BloodTest, 1, 20m)), out msg));
            JObject rtn = Center("2207", new JObject { ["data"] = new JObject { ["mdtrt_id"] = Global.pat.mdtrtID, ["psn_no"] = Global.pat.psn_no,
                ["chrg_bchno"] = Global.pat.adm_Dr.ToString(), ["medfee_sumamt"] = 45, ["acct_used_flag"] = "0", ["insutype"] = "310", ["med_type"] = "11" } });
            Assert.Equal(0, JsonHelper.parseCenterRtnValue(rtn, out msg));
            // Skipping saveSettlement leaves the settlement at the centre only, which is what the
            // HandleException test needs.
            if (!centreOnly) Assert.Equal(0, mIS.saveSettlement(rtn, out msg));
            return (string)rtn["output"]["setlinfo"]["setl_id"];
        }

        static DataGridViewRow Choose(DataGridView dgv, string column, string value)
        {
            dgv.ClearSelection();
            // Reading the column through TypeDescriptor on DataBoundItem works for any bound row
            // type. First throws when no row has the value, which fails the test at this point.
            DataGridViewRow row = dgv.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(TypeDescriptor.GetProperties(r.DataBoundItem)[column].GetValue(r.DataBoundItem)) == value);
            row.Selected = true;
            return row;
        }

        [Fact]
        public void UploadFeeToCenterSendsBatchesOfSingleCountLeavingOutInvalidLinesAndSavesEachBatch()
        {
            Register();
            // positions 1-2, 3-4, 5: the "N" line keeps its position but is not sent, the last batch is refused
            JArray fees = new JArray(Fee("A", Amoxicillin, 1, 12.5m), Fee("B", BloodTest, 1, 20m), Fee("N", Amoxicillin, 0, 12.5m, "N"),
                Fee("C", Infusion, 1, 15m), Fee("X", "NOT-IN-DIRECTORY", 1, 5m));
            // With batch size 2, the lines go out as A–B, then C (N is not sent), then X. The last
            // batch is refused, so the call returns -1 with the unknown code in msg.
            Assert.Equal(-1, hBus.uploadFeeToCenter("2204", 2, fees, out msg));
            Assert.Contains("NOT-IN-DIRECTORY", msg);
            // Count 3 and 12.5 + 20 + 15 = 47.5 match lines A, B and C from the two accepted
            // batches. The invalid N line and the refused X line are not counted.
            Assert.Equal(0, mIS.getSumFee(out msg));
            JObject sum = JObject.Parse(msg);
            Assert.Equal(3, (int)sum["data"]["Count"]);
            Assert.Equal(47.5m, (decimal)sum["data"]["Sumamt"]);
        }

        [Fact]
        public void PreSettlementRefusesWhenNoFeeWasUploaded()
        {
            Register();
            JObject jo;
            // The visit is registered but has no uploaded fees, so pre-settlement is refused with
            // the asserted prompt.
            Assert.Equal(-1, hBus.preSettlement("2206", out jo, out msg));
            Assert.Equal("请先右击选择【医保费用上传】！", msg);
        }

        [Fact]
        public void PreOrInprocessAnalysisSkipsASceneThatIsOff()
        {
            // A null fill with Cancel presses the form's Cancel button if the analysis form
            // appears.
            DialogHelper.Answer<PreAndInProcessAnalysisForm>(null, DialogResult.Cancel);
            Global.curEvt.ext.isOpenAnalysis = true;
            Global.pat.adm_Dr = -1;   // HIS has no such admission, so an analysis that runs fails and asks the operator
            try
            {
                // With the scene set to "0" the analysis is skipped: the call returns 0 and no
                // message box appears. With "9" it runs, fails against the unknown admission, and
                // shows exactly one message.
                Global.pat.preAndInPro.IPPreSetTrigScen = "0";
                Assert.Equal(0, hBus.PreOrInprocessAnalysis("IPPreSetTrigScen", "3102", out msg));
                Assert.Empty(DialogHelper.Messages);
                Global.pat.preAndInPro.IPPreSetTrigScen = "9";
                Assert.Equal(-1, hBus.PreOrInprocessAnalysis("IPPreSetTrigScen", "3102", out msg));
                Assert.Single(DialogHelper.Messages);
            }
            finally
            {
                // isOpenAnalysis is shared Global state, so it is turned off again even when an
                // assertion fails.
                Global.curEvt.ext.isOpenAnalysis = false;
                DialogHelper.Reset();
            }
        }

        [Fact]
        public void TheOutpatientRegistrationSceneIsReadFromItsKey()
        {
            // The original path is saved for restoring. The ini goes into a fresh, uniquely named
            // temp folder.
            string path = Global.curEvt.path, dir = Path.Combine(Path.GetTempPath(), "dv-ini-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "INSUConfigure.ini"), "[PreAndInProcessAnalysis]\nisOpenAnalysis=1\nOPRegTrigScen=1\n");
            try
            {
                Global.curEvt.path = dir;
                // The configuration is read from the folder in Global.curEvt.path, so the path
                // must be switched first.
                hBus.getPreAndInProcessConfingure();
                Assert.True(hBus.ShouldExecutePreAndInProcess("OPRegTrigScen"));
            }
            finally
            {
                Global.curEvt.path = path;
                Global.curEvt.ext.isOpenAnalysis = false;
            }
        }

        [Fact]
        public void DischargeRegistrationSendsTheDiagnosisChosenOnTheForm()
        {
            Global.pat.RYorCY = "2";
            Global.pat.mdtrtID = "MD-DSCG";
            Global.pat.insuType = "310";
            Global.pat.medType = "21";
            // The HIS data names K35.800 as the main diagnosis. The form's current row is moved to
            // the second diagnosis.
            JObject his = JObject.Parse(@"{mdtrtinfo:{dscg_maindiag_code:'K35.800',dscg_maindiag_name:'急性阑尾炎'},diseinfo:[
                {diag_code:'K35.800',diag_name:'急性阑尾炎',diaTypeCode:'DIS',maindiag_flag:'1'},{diag_code:'R50.900',diag_name:'发热',diaTypeCode:'DIS',maindiag_flag:'0'}]}");
            DialogHelper.Answer<OutpatientRegistration>(f => f.dgvDiagnose.CurrentCell = f.dgvDiagnose.Rows[1].Cells[0]);
            // msg holds JSON whose DischargeRegister.dscginfo carries the diagnosis taken from the
            // form's current row, not the main diagnosis.
            Assert.Equal(0, hBus.showDischargeRegisterForm("2303", new JObject(), his, out msg));
            JToken dscg = JObject.Parse(msg)["DischargeRegister"]["dscginfo"];
            Assert.Equal("R50.900", (string)dscg["dise_codg"]);
            Assert.Equal("发热", (string)dscg["dise_name"]);
        }

        [Fact]
        public void AMatchSavedInBasicDataLetsTheHisItemConvert()
        {
            // One HIS fee line under the local code YP0001, which the conversion below should turn
            // into the matched directory code.
            JObject hisFee = new JObject { ["data"] = new JArray(new JObject { ["medins_list_codg"] = "YP0001", ["medins_list_name"] = "阿莫西林胶囊", ["det_item_fee_sumamt"] = 12.5 }) };
            try
            {
                using (BasicData form = new BasicData())
                {
                    Choose(form.dgvHisItem, "HisCode", "YP0001");
                    Choose(form.dgvDirectory, "Code", "XA11GAV111A001010100003");
                    // match saves the pairing of the two selected rows.
                    Assert.Equal(0, form.match(out msg));
                }
                Assert.Equal(0, mIS.convertHisFeeWithInsuCode(hisFee, out msg));
                Assert.Equal("XA11GAV111A001010100003", JsonHelper.getDestValue(JObject.Parse(msg), "data[0].med_list_codg"));
            }
            finally
            {
                // Puts YP0001 back onto the Amoxicillin code, so the changed mapping does not
                // carry over into later tests.
                mIS.saveMapping("YP0001", "阿莫西林胶囊", Amoxicillin, "阿莫西林胶囊", out msg);
            }
        }

        [Fact]
        public void HandleExceptionReversesTheChosenCentreOnlySettlementAndRefusesWithoutAChoice()
        {
            // A centre-only settlement is one the platform has no record of, which is what
            // HandleException lists.
            string setlId = Settle(centreOnly: true);
            using (HandleException form = new HandleException())
            {
                DataGridViewRow row = Choose(form.dgvException, "SettlementID", setlId);
                // With nothing selected, reverse refuses with the asserted prompt. Reselecting the
                // same row then lets it go through.
                form.dgvException.ClearSelection();
                Assert.Equal(-1, form.reverse(out msg));
                Assert.Equal("请先选中要冲正的业务！", msg);
                row.Selected = true;
                Assert.Equal(0, form.reverse(out msg));
                // Requerying after the reversal shows the settlement has gone from the list.
                form.query();
                Assert.DoesNotContain(form.dgvException.Rows.Cast<DataGridViewRow>(), r => Convert.ToString(r.Cells["SettlementID"].Value) == setlId);
            }
        }

        [Fact]
        public void SettlementChecklistPrintsTheAdmissionsSettlementWithItsItems()
        {
            // Settle also saves the settlement on the platform, so the checklist for this
            // admission finds exactly one record.
            string setlId = Settle();
            using (SettlementChecklist form = new SettlementChecklist(new JObject { ["admID"] = Global.pat.adm_Dr, ["mdtrt_id"] = Global.pat.mdtrtID }))
            {
                Assert.Equal(setlId, ((DataTable)form.dgvSettlRecord.DataSource).Rows.Cast<DataRow>().Single()["SettlementID"]);
                // The click handler is called directly. printLines collects the printed lines,
                // including the fee item code and the 45 total.
                form.btnPrint_Click(null, null);
                Assert.Contains(form.printLines, l => l.StartsWith(Amoxicillin));
                Assert.Contains(form.printLines, l => l.StartsWith("医疗费总额：45"));
            }
        }

        [Fact]
        public void EcSettlCertStatusComesFromTheCentre()
        {
            string setlId = Settle();
            using (EcSettlCertMainForm form = new EcSettlCertMainForm())
            {
                // The grid's InvNo column holds the settlement id, so the row is chosen by
                // setl_id.
                Choose(form.dgvEcSettlCert, "InvNo", setlId);
                Entity.BaseLine.ElectronicSettlementCertificate.QueryEcSettlCertStatusOut status;
                // The status is fetched from the centre for the selected row, and the asserted
                // RhredFlag is "0".
                Assert.Equal(0, form.queryStatus(out status, out msg));
                Assert.Equal("0", status.RhredFlag);
            }
        }

        [Fact]
        public void PrescriptionCirculationSendsTheChosenFunction()
        {
            // The app id and keys are read from the stub data folder, so the form's requests use
            // the values stored with the stub data.
            JObject cfg = JObject.Parse(File.ReadAllText(Path.Combine(ServerFixture.RepoRoot(), "stubs", "StubServers", "data", "centerurl2.json")));
            Global.inf.PresCir = new BranchBusinessInfo { url = ServerFixture.BaseUrl + "/prescir", appid = (string)cfg["presCirAppId"],
                secretKey = (string)cfg["presCirSecretKey"], privateKey = (string)cfg["presCirPrivateKey"], publicKey = (string)cfg["presCirPublicKey"] };
            using (PrescriptionCirculation form = new PrescriptionCirculation("{\"hiRxno\":\"NO-SUCH-RX\"}"))
            {
                form.cbxFunNO.SelectedIndex = 4;   // 7105
                // The unknown prescription number is refused, and the reply names it in msg.
                Assert.Equal(-1, form.send(out msg));
                Assert.Contains("NO-SUCH-RX", msg);
            }
        }
    }
}
