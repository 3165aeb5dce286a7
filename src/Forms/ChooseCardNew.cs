using System;
using System.Drawing;
using System.Windows.Forms;
using DordaVik.Variables;

namespace DordaVik.Forms
{
    /// <summary>
    /// 选择就诊凭证类型（01 医保电子凭证、02 居民身份证、03 社会保障卡），输入或扫描凭证号码；
    /// 确定后把凭证信息写入 Global.pat，供随后的 1101 人员信息获取使用。
    /// </summary>
    public class ChooseCardNew : Form
    {
        public ComboBox cbxCertType;
        public TextBox tbCertNO;
        public TextBox tbCardSN;
        private Label lblCardSN;
        private Button btnOK;
        private Button btnCancel;

        public ChooseCardNew()
        {
            Text = "选择就诊凭证";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 160);

            Controls.Add(new Label { Text = "凭证类型：", Location = new Point(12, 18), Size = new Size(85, 23) });
            cbxCertType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 15), Size = new Size(245, 23) };
            cbxCertType.Items.AddRange(new object[] { "01 医保电子凭证", "02 居民身份证", "03 社会保障卡" });
            cbxCertType.SelectedIndexChanged += (s, e) => { tbCardSN.Enabled = lblCardSN.Enabled = cbxCertType.SelectedIndex == 2; tbCertNO.Focus(); };
            Controls.Add(cbxCertType);

            Controls.Add(new Label { Text = "凭证号码：", Location = new Point(12, 52), Size = new Size(85, 23) });
            tbCertNO = new TextBox { Location = new Point(100, 49), Size = new Size(245, 23) };
            Controls.Add(tbCertNO);

            lblCardSN = new Label { Text = "卡识别码：", Location = new Point(12, 86), Size = new Size(85, 23) };
            Controls.Add(lblCardSN);
            tbCardSN = new TextBox { Location = new Point(100, 83), Size = new Size(245, 23) };
            Controls.Add(tbCardSN);

            btnOK = new Button { Text = "确定", Location = new Point(189, 122), Size = new Size(75, 26) };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "取消", Location = new Point(270, 122), Size = new Size(75, 26), DialogResult = DialogResult.Cancel };
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            cbxCertType.SelectedIndex = 0;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            string certType = cbxCertType.SelectedItem.ToString().Substring(0, 2);
            string no = tbCertNO.Text.Trim();
            if (no == "")
            {
                MessageBox.Show("请输入或扫描凭证号码！");
                tbCertNO.Focus();
                return;
            }
            if (certType == "03" && tbCardSN.Text.Trim() == "")
            {
                MessageBox.Show("请输入社会保障卡识别码！");
                tbCardSN.Focus();
                return;
            }
            // 1101 入参：就诊凭证类型/编号、卡识别码、人员证件类型（01 居民身份证）/证件号码
            Global.pat.mdtrtcertType = certType;
            Global.pat.mdtrtcertNO = no;
            Global.pat.certType = "01";
            Global.pat.certNO = certType == "02" ? no : "";
            Global.pat.card.SN = certType == "03" ? tbCardSN.Text.Trim() : "";
            Global.pat.card.NO = certType == "03" ? no : "";
            Global.pat.ecToken = certType == "01" ? no : "";
            DialogResult = DialogResult.OK;
        }
    }
}
