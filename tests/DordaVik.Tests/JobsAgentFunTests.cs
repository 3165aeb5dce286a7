/*
 * Drives the AgentFun jobs of InsuBusiness against the test servers and checks what their screens
 * show, what they print and what the centre stores. Each test gets a fresh instance whose
 * constructor resets DialogHelper and runs Init, so sign-in happens before any job. A job that
 * opens a screen returns an empty string; the answer queued with DialogHelper.Answer inspects or
 * fills the form, which then closes with the given result. Center calls a centre service directly
 * to set up or check state around a job, and Patient sets the Global.pat that those calls read.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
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
    /// The AgentFun jobs through InsuBusiness against the servers (admissions 1401 outpatient, 2401 inpatient).
    /// </summary>
    [Collection("servers")]
    public class JobsAgentFunTests
    {
        readonly InsuBusiness insu = new InsuBusiness();
        readonly InvokeHelper invoker = new InvokeHelper();
        readonly MIIrisServices mIS = new MIIrisServices();
        string msg;

        /// <summary>
        /// xUnit builds one instance per test, so every test starts with an empty dialog queue and
        /// a signed-in session.
        /// </summary>
        public JobsAgentFunTests()
        {
            DialogHelper.Reset();
            insu.Init(Jobs.Input("Init", new JObject()));
        }

        string Agent(string type, JObject param = null, JObject adm = null) => insu.AgentFun(Jobs.Input(type, param, adm));

        /// <summary>
        /// Bypasses InsuBusiness: the input is wrapped by setCenterInpar for the given infno and
        /// sent straight to the centre.
        /// </summary>
        JObject Center(string infno, JObject input) => invoker.invokeCenterService(infno, JsonHelper.setCenterInpar(infno, input));

        /// <summary>Sets the admission's patient for the service calls that prepare a job.</summary>
        static void Patient(int admID, int admType)
        {
            Global.pat = new Patients { adm_Dr = admID, admType = admType, psn_no = "P0001", name = "张三", insuplc_admdvs = "500103", insuType = "310" };
        }

        [Fact]
        public void ScreenJobsOpenTheirScreensFilledFromTheServers()
        {
            int directory = 0, hisItems = 0;
            // The callback reads the row counts of both grids before the form closes with Cancel,
            // and both grids must have been filled from the servers.
            DialogHelper.Answer<BasicData>(f => { directory = f.dgvDirectory.Rows.Count; hisItems = f.dgvHisItem.Rows.Count; }, DialogResult.Cancel);
            Assert.Equal("", Agent("BasicData"));
            Assert.True(directory > 0 && hisItems > 0);

            string exceptions = null;
            DialogHelper.Answer<HandleException>(f => exceptions = f.lblInfo.Text, DialogResult.Cancel);
            Assert.Equal("", Agent("Exception"));
            Assert.StartsWith("共 ", exceptions);

            string clearing = null;
            // check runs the reconciliation inside the form, and its result text must mention
            // 对账结果.
            DialogHelper.Answer<Clearing>(f => { f.check(out msg); clearing = f.tbResult.Text; }, DialogResult.Cancel);
            Assert.Equal("", Agent("CheckAndClearing"));
            Assert.Contains("对账结果", clearing);

            string rx = null;
            // Function index 9 is sent with an empty JSON body, and the answer must mention
            // drugList.
            DialogHelper.Answer<PrescriptionCirculation>(f => { f.cbxFunNO.SelectedIndex = 9; f.tbInput.Text = "{}"; f.send(out msg); rx = f.tbResult.Text; }, DialogResult.Cancel);
            Assert.Equal("", Agent("PrescribeCirculation"));
            Assert.Contains("drugList", rx);

            int query = -9;
            DialogHelper.Answer<CenterQuery>(f => { f.tbPsnNo.Text = "P0001"; query = f.query(out msg); }, DialogResult.Cancel);
            Assert.Equal("", Agent("CenterQuery"));
            // query must return 0; if it does not, msg is shown as the failure text.
            Assert.True(query == 0, msg);

            object certs = null;
            DialogHelper.Answer<EcSettlCertMainForm>(f => certs = f.dgvEcSettlCert.DataSource, DialogResult.Cancel);
            Assert.Equal("", Agent("ElectronicSettlementCertificate"));
            Assert.NotNull(certs);

            string uscc = null;
            DialogHelper.Answer<HospitalRegister>(f => uscc = f.tbUscc.Text, DialogResult.Cancel);
            // Cancelling the filing screen is reported as -100 with a quit message, unlike the
            // other screens. The callback has already read the USCC field by then.
            JObject quit = JObject.Parse(Agent("HospitalRegister"));
            Assert.Equal(-100, (int)quit["errorCode"]);
            Assert.Contains("已退出备案信息界面", (string)quit["errorMessage"]);
            // When the screen closes with the default result, the same job returns an empty
            // string.
            DialogHelper.Answer<HospitalRegister>(null);
            Assert.Equal("", Agent("HospitalRegister"));
            Assert.Equal("12500103MB1234567X", uscc);

            Assert.Equal("", Agent("Log"));
            Assert.Equal("", Agent("RecordUpload"));
            // Log and RecordUpload open no form but show messages, which DialogHelper records in
            // order.
            Assert.Equal(new[] { "Log", "RecordUpload" }, DialogHelper.Messages.ToArray());
        }

        [Fact]
        public void PrintPrintsTheAdmissionsOnlySettlementToThePdfPrinterWithoutTheScreen()
        {
            Patient(1401, 3);
            // 2201 at the centre opens outpatient stay MZ1401, and its mdtrt_id becomes the
            // patient's.
            Global.pat.mdtrtID = JsonHelper.getDestValue(Center("2201", new JObject { ["data"] = new JObject { ["psn_no"] = "P0001", ["insutype"] = "310", ["ipt_otp_no"] = "MZ1401" } }), "output.data.mdtrt_id");
            // One fee of 2 × 12.5 = 25, which matches medfee_sumamt in the 2207 settlement below.
            JArray fees = new JArray(new JObject { ["feedetl_sn"] = "F1401-1", ["mdtrt_id"] = Global.pat.mdtrtID, ["psn_no"] = "P0001", ["med_list_codg"] = "XJ01CAA040A001010100001",
                ["medins_list_codg"] = "YP0001", ["cnt"] = 2, ["pric"] = 12.5, ["det_item_fee_sumamt"] = 25, ["fee_ocur_time"] = "2024-05-06 09:20:00", ["validFlag"] = "Y" });
            Assert.True(0 == new HisMainBusiness().uploadFeeToCenter("2204", 10, fees, out msg), msg);
            JObject setl = Center("2207", new JObject { ["data"] = new JObject { ["mdtrt_id"] = Global.pat.mdtrtID, ["psn_no"] = "P0001", ["chrg_bchno"] = "1401",
                ["medfee_sumamt"] = 25, ["acct_used_flag"] = "0", ["insutype"] = "310", ["med_type"] = "11" } });
            // Storing the centre's settlement in the platform gives Print a settlement of
            // admission 1401 to find.
            Assert.True(0 == mIS.saveSettlement(setl, out msg), msg + setl);

            bool shown = false;
            // The checklist screen must not open, because Print sends the settlement straight to
            // the printer.
            DialogHelper.Answer<SettlementChecklist>(f => shown = true, DialogResult.Cancel);
            string pdfDir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            // Set one second before now, so a PDF written within the same second still counts as
            // new.
            DateTime start = DateTime.Now.AddSeconds(-1);
            JObject answer = JObject.Parse(Agent("Print", new JObject(), new JObject { ["admID"] = 1401, ["mdtrt_id"] = Global.pat.mdtrtID }));
            Assert.True(0 == (int)answer["errorCode"], answer.ToString());
            Assert.False(shown);
            Assert.Empty(DialogHelper.Messages);
            // Polls up to 60 times at 500 ms, which is 30 seconds, for a PDF in $HOME/PDF written
            // since start, because the job may return before the file appears.
            for (int i = 0; i < 60 && !(Directory.Exists(pdfDir) && Directory.GetFiles(pdfDir, "*.pdf").Any(f => File.GetLastWriteTime(f) >= start)); i++) Thread.Sleep(500);
            Assert.Contains(Directory.GetFiles(pdfDir, "*.pdf"), f => File.GetLastWriteTime(f) >= start);
        }

        [Fact]
        public void PreAndInProcessAnalysisShowsTheWarningsAndFeedsBackTheHandling()
        {
            // Analysis is switched on in the ini file. The finally restores the file and also
            // clears the in-memory flag, which the restored file alone does not reset.
            string ini = Path.Combine(Global.curEvt.path, "INSUConfigure.ini"), text = File.ReadAllText(ini);
            File.WriteAllText(ini, text.Replace("isOpenAnalysis=0", "isOpenAnalysis=1"));
            JArray shown = new JArray();
            try
            {
                DialogHelper.Answer<PreAndInProcessAnalysisForm>(f =>
                {
                    foreach (DataRow r in ((DataTable)f.dgvWarns.DataSource).Rows)
                    {
                        // Every warning row gets handling 1 and a reason, and its id and content
                        // are recorded for the checks below.
                        r["dspo_way"] = "1";
                        r["dspo_way_rea"] = "病情需要";
                        shown.Add(new JObject { ["jr_id"] = r["warn_rslt_id"].ToString(), ["vola_cont"] = r["vola_cont"].ToString() });
                    }
                });
                JObject adm = new JObject { ["admID"] = 2401, ["psn_no"] = "P0001", ["psn_name"] = "张三", ["insutype"] = "310" };
                Assert.Equal("", Agent("PreAndInProcessAnalysis", new JObject { ["admID"] = 2401, ["insuData"] = new JObject() }, adm));
            }
            finally
            {
                File.WriteAllText(ini, text);
                Global.curEvt.ext.isOpenAnalysis = false;
            }
            // The order's quantity warning must be among the warnings shown.
            Assert.Contains(shown, w => ((string)w["vola_cont"]).StartsWith("头孢克肟片数量30超过限定数量10"));
            // Sending feedback again for the first shown warning, with another handling, is
            // refused as already fed back. This shows the job did send the handling the form
            // chose.
            JObject again = Center("3103", new JObject { ["data"] = new JObject { ["warn_type"] = 1,
                ["warns"] = new JArray(new JObject { ["warn_rslt_id"] = shown[0]["jr_id"], ["dspo_way"] = "2", ["dspo_way_rea"] = "" }) } });
            Assert.Equal(-1, JsonHelper.parseCenterRtnValue(again, out msg));
            Assert.Contains("违规结果已反馈", msg);
        }

        [Fact]
        public void PreAndInProcessAnalysisNewAnswersTheCentres3101ForTheRegisteredStay()
        {
            // With admission 2401 as an inpatient, PreAnalysis builds the HIS input, and its
            // result becomes insuData.
            Patient(2401, 1);
            Assert.Equal(0, new HisIrisServices().PreAnalysis(out msg));
            JObject param = new JObject { ["admID"] = 2401, ["insuData"] = JObject.Parse(msg)["result"] };
            JObject adm = new JObject { ["admID"] = 2401, ["psn_no"] = "P0001", ["scen"] = "住院医嘱保存" };
            string ini = Path.Combine(Global.curEvt.path, "INSUConfigure.ini"), text = File.ReadAllText(ini);
            File.WriteAllText(ini, text.Replace("isOpenAnalysis=0", "isOpenAnalysis=1"));
            JObject reg = JObject.Parse(JsonHelper.setCenterInpar("2401", new JObject { ["mdtrtinfo"] = new JObject { ["psn_no"] = "P0001", ["insutype"] = "310", ["med_type"] = "21",
                ["ipt_no"] = "ZY2401", ["begntime"] = "2024-05-08 10:30:00", ["dise_codg"] = "K35.800", ["dise_name"] = "急性阑尾炎", ["insuplc_admdvs"] = "500103" } }));
            JObject rtn = null;
            try
            {
                // Before the stay is registered at the centre, the job finds no mdtrt_id and stops
                // with -1.
                JObject none = JObject.Parse(Agent("PreAndInProcessAnalysisNew", param, adm));
                Assert.Equal(-1, (int)none["errorCode"]);
                Assert.Contains("未获取到患者的医保就诊ID", (string)none["errorMessage"]);

                // rtn is set only once 2401 has answered, so the finally undoes the registration
                // only if it was made.
                rtn = invoker.invokeCenterService("2401", reg);
                adm["mdtrt_id"] = Global.pat.mdtrtID = JsonHelper.getDestValue(rtn, "output.result.mdtrt_id");
                // These fields are set on the centre's answer before saveInpatRegisterInfo stores
                // it with the registration.
                rtn["validflag"] = 1; rtn["regstate"] = 1; rtn["type"] = 1;
                Assert.Equal(0, mIS.saveInpatRegisterInfo(reg, rtn, out msg));

                JObject answer = JObject.Parse(Agent("PreAndInProcessAnalysisNew", param, adm));
                Assert.Equal(0, (int)answer["errorCode"]);
                // Exactly one warning has rule R002. It carries the registered mdtrt_id, and
                // psn_no as patn_id.
                JToken warn = answer.SelectTokens("result.output.result[*]").Single(w => (string)w["rule_id"] == "R002");
                Assert.Equal((string)adm["mdtrt_id"], (string)warn["mdtrt_id"]);
                Assert.Equal("P0001", (string)warn["patn_id"]);
            }
            finally
            {
                File.WriteAllText(ini, text);
                Global.curEvt.ext.isOpenAnalysis = false;
                if (rtn != null)
                {
                    // Global.pat is rebuilt because the job changes it. 2404 then cancels the stay
                    // at the centre, and cancleRegister cancels it in the platform.
                    Patient(2401, 1);
                    Global.pat.mdtrtID = (string)adm["mdtrt_id"];
                    Center("2404", new JObject { ["data"] = new JObject { ["mdtrt_id"] = adm["mdtrt_id"], ["psn_no"] = "P0001" } });
                    mIS.cancleRegister(1, out msg);
                }
            }
        }

        [Fact]
        public void CloudImageUploadStoresTheRecordsAndRefusesWithoutFunNO()
        {
            // The upload body holds two records, so each stored upload adds 2 to sum_rcd_num.
            JObject data = new JObject { ["insuData"] = new JObject { ["rcd_num"] = 2, ["data"] = new JArray(new JObject { ["mdtrt_id"] = "MZ1401" }, new JObject { ["mdtrt_id"] = "MZ1401" }) } };
            JObject input = JObject.Parse(Jobs.Input("CloudImageUpload", data));
            // Without funNO the job refuses.
            JObject missing = JObject.Parse(insu.AgentFun(input.ToString()));
            Assert.Contains("缺少funNO参数", (string)missing["errorMessage"]);
            input["funNO"] = "11101";
            JObject first = JObject.Parse(insu.AgentFun(input.ToString()));
            Assert.True(0 == (int)first["errorCode"], first.ToString());
            JObject second = JObject.Parse(insu.AgentFun(input.ToString()));
            // The second upload of the same records adds 2 to the running total rather than
            // replacing the first upload.
            Assert.Equal((long)first.SelectToken("result.result.sum_rcd_num") + 2, (long)second.SelectToken("result.result.sum_rcd_num"));
            // Function 12401 with the same input must also succeed.
            input["funNO"] = "12401";
            JObject query = JObject.Parse(insu.AgentFun(input.ToString()));
            Assert.True(0 == (int)query["errorCode"], query.ToString());
        }
    }
}
