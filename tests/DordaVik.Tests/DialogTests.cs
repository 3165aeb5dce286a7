/*
 * Drives the library's choice and registration dialogs through DialogHelper. Each test registers a
 * fill-in for the form type, calls ShowDialog, then checks three things: the DialogResult, the
 * message-box texts DialogHelper recorded, and the fields or Global.pat values the form set. A
 * refused OK shows up as Cancel, because DialogHelper cancels a form that is still open after its
 * AcceptButton is clicked. RegistrationDialogTests joins the "servers" collection and points
 * Global.insuConfig at ServerFixture before it constructs OutpatientRegistration.
 */
using System.Data;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DordaVik.Forms;
using DordaVik.Variables;
using Xunit;

namespace DordaVik.Tests
{
    public class DialogTests
    {
        [Fact]
        public void ChooseCardNewFillsPatientForIdCardAndRefusesEmptyNumber()
        {
            // Answers and messages left by earlier tests are dropped, so the Contains checks below
            // see only this test's message boxes.
            DialogHelper.Reset();
            // A fresh Patients makes the Null check below meaningful: only an accepted OK could
            // have set mdtrtcertType.
            Global.pat = new Patients();
            // An answer is used by one shown form only, so the second ShowDialog needs its own
            // Answer.
            DialogHelper.Answer<ChooseCardNew>(f => { f.cbxCertType.SelectedIndex = 1; f.tbCertNO.Text = ""; });
            // With an empty number OK is refused and the form stays open, so DialogHelper cancels
            // it and ShowDialog returns Cancel.
            Assert.Equal(DialogResult.Cancel, new ChooseCardNew().ShowDialog());
            Assert.Contains(DialogHelper.Messages, m => m.Contains("凭证号码"));
            Assert.Null(Global.pat.mdtrtcertType);

            DialogHelper.Answer<ChooseCardNew>(f => { f.cbxCertType.SelectedIndex = 1; f.tbCertNO.Text = "500101199001011234"; });
            // Type index 1 with a filled number is accepted and writes the asserted codes "02" and
            // "01", with the same number in both the visit and the person certificate fields.
            Assert.Equal(DialogResult.OK, new ChooseCardNew().ShowDialog());
            Assert.Equal("02", Global.pat.mdtrtcertType);
            Assert.Equal("500101199001011234", Global.pat.mdtrtcertNO);
            Assert.Equal("01", Global.pat.certType);
            Assert.Equal("500101199001011234", Global.pat.certNO);
        }

        [Fact]
        public void PatientInsuInfoAnswersChosenRows()
        {
            DialogHelper.Reset();
            // Two insuinfo rows and three idetinfo rows, so the last row of each grid has index 1
            // and 2 respectively.
            JObject converted = JObject.Parse(@"{errorCode:0,errorMessage:'',result:{baseinfo:{psn_name:'张三'},
                insuinfo:[{insutype:'310'},{insutype:'390'}],
                idetinfo:[{psn_idet_type:'2201'},{psn_idet_type:'2401'},{psn_idet_type:'2301'}]}}");
            // The form is built before ShowDialog so its index properties can still be read after
            // it closes.
            var form = new PatientInsuInfo(converted);
            DialogHelper.Answer<PatientInsuInfo>(f =>
            {
                // Moving CurrentCell is what picks the row; the asserted indexes are these
                // zero-based row numbers.
                f.dgvInsuInfo.CurrentCell = f.dgvInsuInfo.Rows[1].Cells[0];
                f.dgvIdetInfo.CurrentCell = f.dgvIdetInfo.Rows[2].Cells[0];
            });
            Assert.Equal(DialogResult.OK, form.ShowDialog());
            Assert.Equal(1, form.insuInfoIndex);
            Assert.Equal(2, form.idInfoIndex);
        }

        [Fact]
        public void PreAndInProcessAnalysisFormBuildsOneWarnPerWarning()
        {
            DialogHelper.Reset();
            // Two warnings, so the grid gets one row per warning in reply order: J1 in row 0 and
            // J2 in row 1.
            JObject rtn = JObject.Parse(@"{infcode:0,output:{result:[{jr_id:'J1',rule_name:'限定数量'},{jr_id:'J2',rule_name:'限性别'}]}}");
            var form = new PreAndInProcessAnalysisForm(rtn);
            // 继续执行而不填原因被拒绝
            DialogHelper.Answer<PreAndInProcessAnalysisForm>(f => { f.dgvWarns.Rows[0].Cells["dspo_way"].Value = "1"; f.dgvWarns.Rows[1].Cells["dspo_way"].Value = "2"; });
            // Row 0 has dspo_way "1" but no dspo_way_rea, so OK is refused and the recorded
            // message names the first warning's rule.
            Assert.Equal(DialogResult.Cancel, form.ShowDialog());
            Assert.Contains(DialogHelper.Messages, m => m.Contains("限定数量"));

            // The first form has closed, so a new one is built from the same reply.
            form = new PreAndInProcessAnalysisForm(rtn);
            DialogHelper.Answer<PreAndInProcessAnalysisForm>(f =>
            {
                f.dgvWarns.Rows[0].Cells["dspo_way"].Value = "1";
                f.dgvWarns.Rows[0].Cells["dspo_way_rea"].Value = "病情需要";
                f.dgvWarns.Rows[1].Cells["dspo_way"].Value = "2";
            });
            Assert.Equal(DialogResult.OK, form.ShowDialog());
            // jaWarns holds one object per grid row: jr_id becomes warn_rslt_id, with the chosen
            // way and any reason alongside it.
            Assert.Equal(2, form.jaWarns.Count);
            Assert.Equal("J1", (string)form.jaWarns[0]["warn_rslt_id"]);
            Assert.Equal("1", (string)form.jaWarns[0]["dspo_way"]);
            Assert.Equal("病情需要", (string)form.jaWarns[0]["dspo_way_rea"]);
            Assert.Equal("J2", (string)form.jaWarns[1]["warn_rslt_id"]);
            Assert.Equal("2", (string)form.jaWarns[1]["dspo_way"]);
        }
    }

    [Collection("servers")]
    public class RegistrationDialogTests
    {
        [Fact]
        public void OutpatientRegistrationCopiesChosenCodesAndRefusesNoDiagnosis()
        {
            DialogHelper.Reset();
            Global.insuConfig.ip = ServerFixture.BaseUrl;
            Global.insuConfig.url = "insu";
            // The constructor reads trum_flag from ExpContent into traumaFlag, as the next
            // assertion checks.
            Global.pat = new Patients { ExpContent = "{\"trum_flag\":\"1\"}" };
            var form = new OutpatientRegistration();
            Assert.Equal("1", form.traumaFlag);
            // An empty diagnosis table leaves nothing to choose, so OK is refused with a message
            // about the diagnosis.
            form.DtDiagnose = new DataTable();
            DialogHelper.Answer<OutpatientRegistration>(f => { f.dblkcbxInsuranceType.Text = "职工基本医疗保险"; f.dblkcbxMedicalType.Text = "普通门诊"; });
            Assert.Equal(DialogResult.Cancel, form.ShowDialog());
            Assert.Contains(DialogHelper.Messages, m => m.Contains("诊断"));

            form = new OutpatientRegistration();
            // The fill moves the current row to the second diagnosis, whose maindiag_flag is "0".
            // diseCodg "R50.900" then shows that the form takes the current row and not the
            // flagged main diagnosis.
            form.DtDiagnose = (DataTable)JArray.Parse("[{diag_code:'J06.900',diag_name:'急性上呼吸道感染',maindiag_flag:'1'},{diag_code:'R50.900',diag_name:'发热',maindiag_flag:'0'}]").ToObject(typeof(DataTable));
            DialogHelper.Answer<OutpatientRegistration>(f =>
            {
                f.dblkcbxInsuranceType.Text = "城乡居民基本医疗保险";
                f.dblkcbxMedicalType.Text = "普通门诊";
                f.dblkcbxSettelmentWay.Text = "按项目结算";
                f.dblkcbxDisease.Text = "高血压";
                f.dgvDiagnose.CurrentCell = f.dgvDiagnose.Rows[1].Cells[0];
                f.tbOprnOprtCode.Text = "47.0100";
                f.tbOprnOprtName.Text = "阑尾切除术";
                f.chkAcctUsedFlag.Checked = false;
            });
            Assert.Equal(DialogResult.OK, form.ShowDialog());
            // Each combo is set by its display text, and the form exposes the matching code. The
            // unchecked account box yields personAccountUsedFlag "0".
            Assert.Equal("390", form.insuType);
            Assert.Equal("11", form.med_type);
            Assert.Equal("01", form.psn_setlway);
            Assert.Equal("I10.X00", form.dise_type_code);
            Assert.Equal("R50.900", form.diseCodg);
            Assert.Equal("发热", form.diseName);
            Assert.Equal("47.0100", form.oprn_oprt_code);
            Assert.Equal("阑尾切除术", form.oprn_oprt_name);
            Assert.Equal("0", form.personAccountUsedFlag);
        }
    }
}
