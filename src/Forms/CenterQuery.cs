using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DordaVik.Forms.Setters.CenterQuery;
using DordaVik.Helper;
using DordaVik.Result.Insu;
using DordaVik.Variables;

namespace DordaVik.Forms
{
    /// <summary>
    /// 中心查询：人员用药记录查询（5205），结果按 Setters/CenterQuery/GridViewSetter 的列显示
    /// </summary>
    public class CenterQuery : Form
    {
        public TextBox tbPsnNo;
        public DateTimePicker dtpBegin;
        public DateTimePicker dtpEnd;
        public DataGridView dgvResult;
        public Label lblInfo;
        public Button btnOK;
        public Button btnCancel;
        InvokeHelper invoker = new InvokeHelper();

        public CenterQuery()
        {
            this.Text = "中心查询—人员用药记录";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(1000, 540);

            this.Controls.Add(new Label { Text = "人员编号", Location = new Point(12, 15), Size = new Size(60, 20) });
            tbPsnNo = new TextBox { Location = new Point(76, 12), Size = new Size(140, 24), Text = Global.pat.psn_no };
            this.Controls.Add(tbPsnNo);
            this.Controls.Add(new Label { Text = "开始日期", Location = new Point(232, 15), Size = new Size(60, 20) });
            dtpBegin = new DateTimePicker { Location = new Point(296, 12), Size = new Size(140, 24), Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddMonths(-3) };
            this.Controls.Add(dtpBegin);
            this.Controls.Add(new Label { Text = "结束日期", Location = new Point(452, 15), Size = new Size(60, 20) });
            dtpEnd = new DateTimePicker { Location = new Point(516, 12), Size = new Size(140, 24), Format = DateTimePickerFormat.Short };
            this.Controls.Add(dtpEnd);
            dgvResult = FormData.NewGrid(this, new Point(12, 46), new Size(976, 440));
            new GridViewSetter().SetHeaderTextOfResult1(dgvResult);
            lblInfo = new Label { Location = new Point(12, 496), Size = new Size(780, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            this.Controls.Add(lblInfo);
            btnOK = new Button { Text = "查询", Location = new Point(832, 500), Size = new Size(75, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "关闭", Location = new Point(913, 500), Size = new Size(75, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// 5205 人员用药记录查询，结果绑定到表格
        /// </summary>
        public int query(out string errMsg)
        {
            if (tbPsnNo.Text.Trim() == "")
            {
                errMsg = "请输入人员编号！";
                return -1;
            }
            JObject joData = new JObject();
            joData.Add("psn_no", tbPsnNo.Text.Trim());
            joData.Add("begntime", dtpBegin.Value.ToString("yyyy-MM-dd") + " 00:00:00");
            joData.Add("endtime", dtpEnd.Value.ToString("yyyy-MM-dd") + " 23:59:59");
            JObject joInput = new JObject();
            joInput.Add("data", joData);
            JObject joRtn = invoker.invokeCenterService("5205", JsonHelper.setCenterInpar("5205", joInput));
            if (JsonHelper.parseCenterRtnValue(joRtn, out errMsg) != 0) return -1;
            List<Result1Item> rows = (joRtn.SelectToken("output.feedetail") ?? new JArray()).ToObject<List<Result1Item>>();
            dgvResult.DataSource = rows;
            lblInfo.Text = "共 " + rows.Count + " 条用药记录";
            return 0;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            string errMsg;
            if (query(out errMsg) != 0) MessageBox.Show(errMsg, "查询失败");
        }
    }
}
