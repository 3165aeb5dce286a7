using System;
using System.Drawing;
using System.Windows.Forms;

namespace DordaVik.Forms
{
    /// <summary>
    /// 选择电子凭证业务类型；确定后 businessType 为所选业务类型代码。
    /// </summary>
    public class ChooseCard : Form
    {
        // 电子凭证业务类型
        public string businessType = "";
        public ComboBox cbxBusinessType;
        private Button btnOK;
        private Button btnCancel;

        private static readonly string[] types =
        {
            "01101 挂号", "01102 住院建档", "01103 入院登记", "01104 缴纳预交金",
            "01201 问诊", "01202 预约检查", "01203 检查", "01204 治疗",
            "01301 结算", "01302 取药", "01303 取报告"
        };

        public ChooseCard()
        {
            Text = "选择业务类型";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 100);

            Controls.Add(new Label { Text = "业务类型：", Location = new Point(12, 18), Size = new Size(80, 23) });
            cbxBusinessType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(95, 15), Size = new Size(190, 23) };
            cbxBusinessType.Items.AddRange(types);
            cbxBusinessType.SelectedIndex = 0;
            Controls.Add(cbxBusinessType);

            btnOK = new Button { Text = "确定", Location = new Point(129, 60), Size = new Size(75, 26) };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "取消", Location = new Point(210, 60), Size = new Size(75, 26), DialogResult = DialogResult.Cancel };
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            if (cbxBusinessType.SelectedIndex < 0)
            {
                MessageBox.Show("请选择业务类型！");
                return;
            }
            businessType = cbxBusinessType.SelectedItem.ToString().Substring(0, 5);
            DialogResult = DialogResult.OK;
        }
    }
}
