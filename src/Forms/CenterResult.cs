using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace DordaVik.Forms
{
    /// <summary>
    /// 调试模式：不调用中心，由操作员录入该交易的中心返回JSON
    /// </summary>
    public class CenterResult : Form
    {
        public Label lblTradeNo;
        public TextBox tbResult;
        public Button btnOK;
        public Button btnCancel;
        public string returnData = "";

        public CenterResult()
        {
            this.Text = "调试：录入中心返回值";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 360);

            lblTradeNo = new Label { Location = new Point(12, 12), Size = new Size(496, 20) };
            this.Controls.Add(lblTradeNo);
            tbResult = new TextBox
            {
                Location = new Point(12, 38),
                Size = new Size(496, 270),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Text = "{\"infcode\":0,\"err_msg\":\"\",\"output\":{}}"
            };
            this.Controls.Add(tbResult);
            btnOK = new Button { Text = "确定", Location = new Point(352, 320), Size = new Size(75, 28) };
            btnOK.Click += btnOK_Click;
            this.Controls.Add(btnOK);
            btnCancel = new Button { Text = "取消", Location = new Point(433, 320), Size = new Size(75, 28), DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// 显示交易编号
        /// </summary>
        public void setTradeNo(string funNO)
        {
            lblTradeNo.Text = "交易编号：" + funNO;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                JObject.Parse(tbResult.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("返回值不是有效的JSON：" + ex.Message);
                return;
            }
            returnData = tbResult.Text;
            DialogResult = DialogResult.OK;
        }
    }
}
