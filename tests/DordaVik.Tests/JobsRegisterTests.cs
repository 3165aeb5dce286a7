/*
 * Exercises the registration-side jobs of InsuBusiness against the shared servers: patient lookup,
 * outpatient and inpatient registration with their cancellations, catalogue and dictionary
 * download, and direct pass-through of centre functions. Card queues the answer for the card
 * dialog that every lookup opens. Center calls the centre directly to check or undo what a job
 * did. Each test starts with a blank Global.pat, and the jobs fill it in, so later assertions read
 * mdtrtID and disCode from there.
 */
using System;
using System.IO;
using DordaVik.Business;
using DordaVik.Business.Core.SelfServiceMachine.Process.InPat;
using DordaVik.Forms;
using DordaVik.Helper;
using DordaVik.Variables;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordaVik.Tests
{
    /// <summary>
    /// GetPatientInfo, Register, Download and PlatformDirectConnect through InsuBusiness against the servers
    /// (outpatient admission 1101, inpatient admission 2101 of P0001).
    /// </summary>
    [Collection("servers")]
    public class JobsRegisterTests
    {
        readonly InsuBusiness insu = new InsuBusiness();
        readonly MIIrisServices mIS = new MIIrisServices();
        readonly HisIrisServices hIS = new HisIrisServices();
        /// <summary>
        /// Output of the platform and HIS queries, overwritten by each call and parsed right after
        /// it.
        /// </summary>
        string msg;

        public JobsRegisterTests()
        {
            DialogHelper.Reset();
            // A blank patient, so no test reads mdtrtID or disCode left over from an earlier test.
            Global.pat = new Patients();
        }

        /// <summary>
        /// Wraps the input with setCenterInpar and sends it to the centre with the given function
        /// number.
        /// </summary>
        static JObject Center(string infno, JObject input) => new InvokeHelper().invokeCenterService(infno, JsonHelper.setCenterInpar(infno, input));

        /// <summary>
        /// Certificate type n selects list index n−1; for example, 01 selects index 0. The card SN
        /// is empty unless given.
        /// </summary>
        static void Card(string type, string no, string sn = "") =>
            DialogHelper.Answer<ChooseCardNew>(f => { f.cbxCertType.SelectedIndex = int.Parse(type) - 1; f.tbCertNO.Text = no; f.tbCardSN.Text = sn; });

        [Fact]
        public void GetPatientInfoReadsTheCardAndAnswersTheChosenInsuranceRecord()
        {
            int rows = 0;
            Card("01", "ECT0001");
            // The dialog must list exactly one insurance record for P0001.
            DialogHelper.Answer<PatientInsuInfo>(f => rows = f.dgvInsuInfo.Rows.Count);
            JObject m1 = JObject.Parse(insu.GetPatientInfo(Jobs.Input("M1", new JObject { ["admID"] = 1101 })));
            Assert.Equal(0, (int)m1["errorCode"]);
            Assert.Equal(1, rows);
            Assert.Equal("P0001", (string)m1.SelectToken("result.output.baseinfo.psn_no"));
            Assert.Equal("310", (string)m1.SelectToken("result.selectedInsuInfo.insutype"));
            // The selected record carries the certificate type and number typed into the card
            // dialog.
            Assert.Equal("01", (string)m1.SelectToken("result.selectedInsuInfo.mdtrt_cert_type"));
            Assert.Equal("ECT0001", (string)m1.SelectToken("result.selectedInsuInfo.mdtrt_cert_no"));

            // Card type 03 uses card number and SN, and Z1 is the inpatient lookup for admission
            // 2101.
            Card("03", "K0001", "SN0001");
            DialogHelper.Answer<PatientInsuInfo>(null);
            JObject z1 = JObject.Parse(insu.GetPatientInfo(Jobs.Input("Z1", new JObject { ["admID"] = 2101 })));
            Assert.Equal(0, (int)z1["errorCode"]);
            Assert.Equal("K0001", (string)z1.SelectToken("result.selectedInsuInfo.mdtrt_cert_no"));
        }

        [Fact]
        public void OutpatientRegistrationRegistersTheVisitAtTheCentre()
        {
            Card("02", "110101198001011234");
            DialogHelper.Answer<PatientInsuInfo>(null);
            // Selects the second diagnosis row; R50.900 is expected to be that row's code, as the
            // assertion below shows.
            DialogHelper.Answer<OutpatientRegistration>(f => f.dgvDiagnose.CurrentCell = f.dgvDiagnose.Rows[1].Cells[0]);
            JObject m2 = JObject.Parse(insu.Register(Jobs.Input("M2", new JObject { ["admID"] = 1101 })));
            Assert.Equal(0, (int)m2["errorCode"]);
            string mdtrtId = (string)m2.SelectToken("result.output.data.mdtrt_id");
            // The job stores the centre's mdtrt_id on Global.pat.
            Assert.Equal(Global.pat.mdtrtID, mdtrtId);
            Assert.Equal("R50.900", Global.pat.disCode);
            // 中心有这次挂号：撤销（2202）成功
            Assert.Equal(0, (int)Center("2202", new JObject { ["data"] = new JObject { ["mdtrt_id"] = mdtrtId, ["psn_no"] = "P0001" } })["infcode"]);
        }

        [Fact]
        public void InpatientIsRegisteredItsDischargeCancelledAndTheStayCancelled()
        {
            Card("03", "K0001", "SN0001");
            DialogHelper.Answer<PatientInsuInfo>(null);
            // The Z1 result is passed to Z2 as patientInfo, so registration uses the lookup just
            // made.
            JObject patientInfo = (JObject)JObject.Parse(insu.GetPatientInfo(Jobs.Input("Z1", new JObject())))["result"];
            // Stays empty until registration succeeds. The finally block undoes the centre
            // registration only when it is set.
            string mdtrtId = "";
            try
            {
                int diags = 0;
                DialogHelper.Answer<OutpatientRegistration>(f => diags = f.dgvDiagnose.Rows.Count);
                JObject z2 = JObject.Parse(insu.Register(Jobs.Input("Z2", new JObject { ["admID"] = 2101, ["billID"] = "B2101", ["patientInfo"] = patientInfo })));
                Assert.Equal("登记成功", (string)z2["errorMessage"]);
                mdtrtId = Global.pat.mdtrtID;
                Assert.Equal(2, diags);   // 有入院诊断时不列门诊诊断，主诊断预选
                Assert.Equal("K35.800", Global.pat.disCode);
                // The platform's registration record must have MedicalType 21, and its discharge
                // audit list must have two entries.
                Assert.Equal(0, mIS.queryRegisterInfo(1, out msg));
                Assert.Equal("21", (string)JObject.Parse(msg).SelectToken("data.MedicalType"));
                Assert.Equal(0, mIS.queryDischargeAudit(out msg));
                Assert.Equal(2, ((JArray)JObject.Parse(msg)["data"]).Count);
                // HIS must hold the same mdtrt_id as its first encounter.
                Assert.Equal(mdtrtId, HisVisit());

                JObject dscg = new JObject { ["dscginfo"] = new JObject { ["mdtrt_id"] = mdtrtId, ["psn_no"] = "P0001", ["endtime"] = "2024-05-12 10:00:00" } };
                // The discharge is registered directly through the step, so Z6C has a discharge to
                // cancel.
                Assert.Equal(0, (int)new DischargeRegistration().Process(new JObject { ["DischargeRegister"] = dscg }).code);
                JObject adm = new JObject { ["admID"] = 2101, ["psn_no"] = "P0001", ["mdtrt_id"] = mdtrtId, ["insuplc_admdvs"] = "110100" };
                Assert.Equal("取消出院登记成功", (string)JObject.Parse(insu.Register(Jobs.Input("Z6C", new JObject(), adm)))["errorMessage"]);

                // 出院登记已撤销，入院登记可撤销（中心 2404、平台、HIS）
                JObject z2c = JObject.Parse(insu.Register(Jobs.Input("Z2C", new JObject { ["admID"] = 2101, ["psn_no"] = "P0001", ["mdtrt_id"] = mdtrtId }, adm)));
                Assert.Equal("取消医保登记成功", (string)z2c["errorMessage"]);
                // Cleared once Z2C succeeded, so the finally block does not cancel a second time.
                mdtrtId = "";
                Assert.Equal(0, mIS.queryRegisterInfo(1, out msg));
                // After cancellation the platform's registration has no insurance type and HIS has
                // no visit.
                Assert.Equal("", JsonHelper.getDestValue(JObject.Parse(msg), "data.InsuType"));
                Assert.Equal("", HisVisit());
                // Global.pat.mdtrtID still holds the old id, and the centre refuses it because no
                // valid registration exists.
                Assert.Contains("不存在有效的就诊登记信息", (string)Center("2404", new JObject { ["data"] = new JObject { ["mdtrt_id"] = Global.pat.mdtrtID } })["err_msg"]);
            }
            finally
            {
                // Undoes the discharge (2405) before the registration (2404), the same order in
                // which the test cancelled them.
                if (mdtrtId != "") foreach (string f in new[] { "2405", "2404" }) Center(f, new JObject { ["data"] = new JObject { ["mdtrt_id"] = mdtrtId } });
            }
        }

        string HisVisit()
        {
            Assert.Equal(0, hIS.PreAnalysis(out msg));
            // Takes mdtrt_id of the first encounter of the first patient from PreAnalysis. The
            // test expects an empty string once the visit is cancelled.
            return (string)JObject.Parse(msg).SelectToken("result.patient_dtos[0].fsi_encounter_dtos[0].mdtrt_id");
        }

        [Fact]
        public void DownloadSavesAndUnzipsTheDirectoryAndAnswersTheDictionary()
        {
            string cwd = Environment.CurrentDirectory;
            // The current directory is switched to a new temp folder for the download and put back
            // in finally.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dordavik-j1-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                JObject dir = JObject.Parse(insu.Download(Jobs.Input("DirectoryDownload", new JObject { ["funNO"] = "1305", ["data"] = new JObject { ["ver"] = "0" } })));
                Assert.Equal(0, (int)dir["errorCode"]);
                string folder = (string)dir["filePath"];
                // The zip must be kept under Global.curEvt.path in Download, named after the
                // unzipped folder.
                Assert.True(File.Exists(Path.Combine(Global.curEvt.path, "Download", Path.GetFileName(folder) + ".zip")));
                // At least one unzipped file must contain the catalogue code followed by a tab.
                Assert.Contains(Directory.GetFiles(folder), f => File.ReadAllText(f).Contains("002502010010000\t"));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }

            // The job name is spelled as the job expects it. This answer is checked by infcode,
            // not errorCode.
            JObject dic = JObject.Parse(insu.Download(Jobs.Input("DictionayDownload", new JObject { ["funNO"] = "1901", ["data"] = new JObject { ["type"] = "insutype" } })));
            Assert.Equal(0, (int)dic["infcode"]);
            Assert.Contains(dic.SelectToken("output.list"), e => (string)e["value"] == "390" && (string)e["label"] == "城乡居民基本医疗保险");
        }

        static string Direct(string funNO, JObject param)
        {
            JObject jo = JObject.Parse(Jobs.Input("PlatformDirectConnect", param));
            // The function number goes at the top level of the job, beside businessType.
            jo["funNO"] = funNO;
            return jo.ToString();
        }

        [Fact]
        public void PlatformDirectConnectPassesTheFunctionAndUploadsTheReconciliationFileFirst()
        {
            JObject p1101 = JObject.Parse(insu.PlatformDirectConnect(Direct("1101", new JObject { ["data"] = new JObject { ["mdtrt_cert_type"] = "02", ["mdtrt_cert_no"] = "110101198001011234" } })));
            Assert.Equal(0, (int)p1101["errorCode"]);
            Assert.Equal("P0001", (string)p1101.SelectToken("result.output.baseinfo.psn_no"));

            // The file is not written yet, so the first 3602 must fail because the file does not
            // exist.
            string file = Path.Combine(Path.GetTempPath(), "dordavik-j1-" + Guid.NewGuid().ToString("N") + ".txt");
            JObject data = new JObject { ["filePath"] = file, ["setl_optins"] = "110100", ["exp_content"] = new JObject() };
            JObject missing = JObject.Parse(insu.PlatformDirectConnect(Direct("3602", new JObject { ["data"] = data })));
            Assert.Equal(-1, (int)missing["errorCode"]);
            Assert.Contains("文件不存在", (string)missing["errorMessage"]);

            // A header line and one settlement line for J1-NONE; the answer must echo that setl_id
            // in detail[0].
            File.WriteAllText(file, "setl_id,medfee_sumamt,fund_pay_sumamt,acct_pay\nJ1-NONE,10,7,0\n");
            try
            {
                JObject p3602 = JObject.Parse(insu.PlatformDirectConnect(Direct("3602", new JObject { ["data"] = data })));
                Assert.Equal(0, (int)p3602["errorCode"]);
                // A successful upload returns a file query number beginning with FU.
                Assert.StartsWith("FU", (string)p3602.SelectToken("result.output.result.file_qury_no"));
                Assert.Equal("J1-NONE", (string)p3602.SelectToken("result.output.result.detail[0].setl_id"));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
