using System.Linq;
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
            DialogHelper.Reset();
            Global.pat = new Patients();
            DialogHelper.Answer<ChooseCardNew>(f => { f.cbxCertType.SelectedIndex = 1; f.tbCertNO.Text = ""; });
            Assert.Equal(DialogResult.Cancel, new ChooseCardNew().ShowDialog());
            Assert.Contains(DialogHelper.Messages, m => m.Contains("凭证号码"));
            Assert.Null(Global.pat.mdtrtcertType);

            DialogHelper.Answer<ChooseCardNew>(f => { f.cbxCertType.SelectedIndex = 1; f.tbCertNO.Text = "500101199001011234"; });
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
            JObject converted = JObject.Parse(@"{errorCode:0,errorMessage:'',result:{output:{baseinfo:{psn_name:'张三'},
                insuinfo:[{insutype:'职工基本医疗保险'},{insutype:'城乡居民基本医疗保险'}],
                idetinfo:[{psn_idet_type:'低保对象'},{psn_idet_type:'优抚对象'},{psn_idet_type:'残疾人'}]}}}");
            var form = new PatientInsuInfo(converted);
            DialogHelper.Answer<PatientInsuInfo>(f =>
            {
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
            JObject rtn = JObject.Parse(@"{infcode:0,output:{result:[{jr_id:'J1',rule_name:'限定数量'},{jr_id:'J2',rule_name:'限性别'}]}}");
            var form = new PreAndInProcessAnalysisForm(rtn);
            // 继续执行而不填原因被拒绝
            DialogHelper.Answer<PreAndInProcessAnalysisForm>(f => { f.dgvWarns.Rows[0].Cells["dspo_way"].Value = "1"; f.dgvWarns.Rows[1].Cells["dspo_way"].Value = "2"; });
            Assert.Equal(DialogResult.Cancel, form.ShowDialog());
            Assert.Contains(DialogHelper.Messages, m => m.Contains("限定数量"));

            form = new PreAndInProcessAnalysisForm(rtn);
            DialogHelper.Answer<PreAndInProcessAnalysisForm>(f =>
            {
                f.dgvWarns.Rows[0].Cells["dspo_way"].Value = "1";
                f.dgvWarns.Rows[0].Cells["dspo_way_rea"].Value = "病情需要";
                f.dgvWarns.Rows[1].Cells["dspo_way"].Value = "2";
            });
            Assert.Equal(DialogResult.OK, form.ShowDialog());
            Assert.Equal(2, form.jaWarns.Count);
            Assert.Equal("J1", (string)form.jaWarns[0]["warn_rslt_id"]);
            Assert.Equal("1", (string)form.jaWarns[0]["dspo_way"]);
            Assert.Equal("病情需要", (string)form.jaWarns[0]["dspo_way_rea"]);
            Assert.Equal("J2", (string)form.jaWarns[1]["warn_rslt_id"]);
            Assert.Equal("2", (string)form.jaWarns[1]["dspo_way"]);
        }
    }
}
