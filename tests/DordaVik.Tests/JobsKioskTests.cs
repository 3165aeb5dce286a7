/*
 * Runs the kiosk jobs end to end against the shared servers. Each test builds an InsuBusiness,
 * initialises it with an Init job, queues through DialogHelper the answers for the dialogs the job
 * will open, and then checks both the JSON answer and the rows the platform stored. The balance is
 * read from the centre before a settlement and again after its cancellation, and the two must
 * match. Some tests call process steps directly after setting Global.pat and Global.curEvt, which
 * are shared static state. The analysis flag and the card file are put back in finally blocks.
 */
using System.IO;
using System.Linq;
using System.Data;
using DordaVik.Business;
using DordaVik.Business.Core;
using DordaVik.Business.Core.SelfServiceMachine.Process.OutPat;
using DordaVik.Forms;
using DordaVik.Helper;
using DordaVik.Variables;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordaVik.Tests
{
    /// <summary>
    /// Self-service kiosk jobs through InsuBusiness.SelfServiceMachine: GetPatientInfo, OPReg, OPSettl and the
    /// inpatient name check (outpatient admission 1501, inpatient admission 2501 of P0001).
    /// </summary>
    [Collection("servers")]
    public class JobsKioskTests
    {
        /// <summary>
        /// xUnit creates a new class instance for every test, so each test gets its own
        /// InsuBusiness and runs the constructor below.
        /// </summary>
        readonly InsuBusiness insu = new InsuBusiness();
        readonly ServerFixture fx;

        public JobsKioskTests(ServerFixture fx)
        {
            this.fx = fx;
            // The reset comes before Init, so Init and the test start from DialogHelper's reset
            // state rather than from whatever an earlier test queued.
            DialogHelper.Reset();
            insu.Init(Jobs.Input("Init", new JObject()));
        }

        /// <summary>
        /// Calls function 1101 straight at the centre for certificate type 02 and this certificate
        /// number, and takes balc from the first insuinfo entry. The outpatient test compares it
        /// before the job and after the cancellation.
        /// </summary>
        static decimal Balance() => (decimal)new InvokeHelper().invokeCenterService("1101", JsonHelper.setCenterInpar("1101",
            new JObject { ["data"] = new JObject { ["mdtrt_cert_type"] = "02", ["mdtrt_cert_no"] = "110101198001011234" } }))["output"]["insuinfo"][0]["balc"];

        /// <summary>
        /// Runs the given SQL on the platform through QuerySettlementInfo and returns result.data
        /// as a JArray of rows. The tests build the SQL by concatenating values taken from the
        /// job's own answer.
        /// </summary>
        static JArray Rows(string sql) => (JArray)new MIIrisServices().QuerySettlementInfo(new JObject { ["sqlStr"] = sql })["result"]["data"];

        /// <summary>A kiosk job; the card-type dialog is answered with OK.</summary>
        JObject Kiosk(string job, JObject param, JObject insuAdmObj = null)
        {
            // A null action queues an answer with no field changes. Any other dialog the job opens
            // must be queued by the caller before calling Kiosk.
            DialogHelper.Answer<ChooseCard>(null);
            return JObject.Parse(insu.SelfServiceMachine(Jobs.Input(job, param, insuAdmObj)));
        }

        [Fact]
        public void GetPatientInfoReadsTheIdCardAndPicksTheActiveRecord()
        {
            JObject rtn = Kiosk("GetPatientInfo", new JObject { ["cardType"] = "03" });
            Assert.True((int)rtn["infcode"] == 0, rtn.ToString());
            // The chosen record must be insurance type 310, and its balc must equal what function
            // 1101 reports for the same person.
            Assert.Equal("310", (string)rtn["selectedInsuInfo"]["insutype"]);
            Assert.Equal(Balance(), (decimal)rtn["selectedInsuInfo"]["balc"]);
            // 03 卡在查询患者信息时按身份证（1402）读
            Assert.Equal("02", Global.pat.mdtrtcertType);
            // Checks the person number, name and insurance type in one string, so a failure shows
            // all three together.
            Assert.Equal("P0001/张三/310", Global.pat.psn_no + "/" + Global.pat.name + "/" + Global.pat.insuType);
        }

        [Theory]
        [InlineData("OPReg")]
        [InlineData("OPSettl")]
        public void OutpatientKioskRegistersUploadsAndSettles(string job)
        {
            // Read before the job. The finally block cancels the settlement, so the final
            // assertion expects exactly this value again.
            decimal before = Balance();
            DialogHelper.Answer<FeeUpload>(null);
            JObject rtn = Kiosk(job, new JObject { ["admID"] = 1501, ["cardType"] = "03", ["recordID"] = "R1501", ["billID"] = "B1501" });
            // SelectToken returns null when the path is absent, and the as cast gives null for a
            // non-object. The finally block relies on that null to skip the cancellation when no
            // settlement was made.
            JObject info = rtn.SelectToken("result.output.setlinfo") as JObject;
            try
            {
                Assert.True(info != null, rtn.ToString());
                Assert.Equal("结算成功", (string)rtn["errorMessage"]);
                Assert.Equal((string)info["setl_id"], (string)rtn["result"]["hisInsuInfo"]["setl_id"]);
                // 60 is the fee total the job must settle for admission 1501.
                Assert.Equal(60m, (decimal)info["medfee_sumamt"]);
                // Single fails on zero or several rows, so exactly one settlement row must exist
                // for the admission and setl_id, with BillType 1 and ValidFlag 1.
                Assert.Equal("1/1", Rows("SELECT BillType, ValidFlag FROM BS_MedInsuSettlement WHERE Adm_Dr = 1501 AND SettlementID = '"
                    + info["setl_id"] + "'").Select(r => r["BillType"] + "/" + r["ValidFlag"]).Single());
                Assert.Equal(1, (int)Rows("SELECT ValidFlag FROM BS_MedInsuRegisterInfo WHERE MdtrtID = '" + info["mdtrt_id"] + "'").Single()["ValidFlag"]);
                // Three fee rows must be stored under the new mdtrt_id.
                Assert.Equal(3, Rows("SELECT ID FROM BS_MedInsuFee WHERE MdtrtID = '" + info["mdtrt_id"] + "'").Count);
            }
            finally
            {
                // 收费处撤销自助机结算（2208、2205、2202），门诊号可再次登记
                if (info != null)
                    Assert.Equal(0, (int)JObject.Parse(insu.Settlement(Jobs.Input("M5C", new JObject { ["admID"] = 1501, ["recordID"] = "R1501", ["billID"] = "B1501" },
                        new JObject { ["psn_no"] = "P0001", ["mdtrt_id"] = info["mdtrt_id"], ["setl_id"] = info["setl_id"], ["insuplc_admdvs"] = info["clr_optins"] })))["errorCode"]);
            }
            // This runs after the finally block, so it checks that the cancellation returned the
            // balance to its value before the job.
            Assert.Equal(before, Balance());
        }

        /// <summary>Outpatient admission 1501 of P0001, no visit type yet.</summary>
        static void Patient() => Global.pat = new Patients { adm_Dr = 1501, admType = 1, psn_no = "P0001", name = "张三", insuType = "310", insuplc_admdvs = "500103" };

        [Fact]
        public void WithAnalysisOnThe3101And3102StepsPassTheirInputOn()
        {
            Patient();
            // The trigger-scene values are put on Global.pat.preAndInPro before the steps run,
            // because the steps read them from the shared patient.
            Global.pat.preAndInPro.OPRegTrigScen = "1";
            Global.pat.preAndInPro.OPPreSetTrigScen = "7";
            Global.curEvt.ext.isOpenAnalysis = true;
            JObject input = new JObject { ["data"] = new JObject { ["psn_no"] = "P0001" }, ["settlement"] = new JObject { ["med_type"] = "11" } };
            try
            {
                // Runs both steps in order with the same input object, each with its own queued
                // answer for the warning dialog.
                foreach (AbstractProcess step in new AbstractProcess[] { new PreWarning(), new InProcessHandler() })
                {
                    // 有违规提示时收款员选继续执行并填原因
                    DialogHelper.Answer<PreAndInProcessAnalysisForm>(f =>
                    {
                        // Every warning row is given disposal way 1 and a reason, so the step can
                        // continue rather than stop at the warnings.
                        foreach (DataRow r in ((DataTable)f.dgvWarns.DataSource).Rows) { r["dspo_way"] = "1"; r["dspo_way_rea"] = "病情需要"; }
                    });
                    Assert.True(step.Process(input).code == 0, step.outParam);
                    // outParam must equal the input text exactly, showing that the step passes its
                    // input on unchanged.
                    Assert.Equal(input.ToString(), step.outParam);
                }
            }
            finally
            {
                Global.curEvt.ext.isOpenAnalysis = false;
            }
        }

        [Fact]
        public void RegistrationInfoSettlesWithTheVisitTypeItUploads()
        {
            // This patient has no visit type set, so the step itself must choose med_type 11. The
            // same value must appear in both mdtrtinfo and settlement.
            Patient();
            OrganizePatientRegistrationInfo step = new OrganizePatientRegistrationInfo();
            Assert.True(step.Process(new JObject()).code == 0, step.outParam);
            JObject info = JObject.Parse(step.outParam);
            Assert.Equal("11", (string)info["mdtrtinfo"]["med_type"]);
            Assert.Equal("11", (string)info["settlement"]["med_type"]);
        }

        [Fact]
        public void KioskAdmissionRefusesTheCardOfAnotherPerson()
        {
            // The card file read by the card service lies under the fixture's state directory. Its
            // original text is kept so the finally block can restore it.
            string path = Path.Combine(fx.StateDir, "bin", "data", "card.json"), text = File.ReadAllText(path);
            JObject card = JObject.Parse(text);
            // Replaces every identity field on the card with those of another insured person,
            // while admission 2501 stays with P0001.
            card["psnNo"] = "P0002"; card["psnName"] = "李四"; card["certNo"] = "110102198505052341"; card["cardNo"] = "K0002"; card["cardSn"] = "SN0002";
            try
            {
                File.WriteAllText(path, card.ToString());
                JObject rtn = Kiosk("IPInReg", new JObject { ["admID"] = 2501, ["cardType"] = "03", ["recordID"] = "R2501", ["billID"] = "B2501" });
                // The job must fail with the name-mismatch message that names both the patient and
                // the card holder.
                Assert.Contains("患者姓名(张三)与参保人姓名(李四)不一致", (string)rtn["errorMessage"]);
                // No registration row may exist for 2501, which shows the refusal came before
                // anything was stored.
                Assert.Empty(Rows("SELECT ID FROM BS_MedInsuRegisterInfo WHERE Adm_Dr = 2501"));
            }
            finally
            {
                // Restores the original card so later tests read P0001's card again.
                File.WriteAllText(path, text);
            }
        }
    }
}
