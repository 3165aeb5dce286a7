/*
 * Shows the pre- and in-process analysis warnings in an editable grid where each warning needs a
 * handling choice, then packs the answers into a JSON array for the caller. The constructor copies
 * each warning into dtWarns with two blank answer columns and binds the grid to it; dtWay supplies
 * the drop-down choices. The OK handler checks the rows in order and replaces jaWarns and closes
 * only when all of them pass.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DordaVik.Helper;

namespace DordaVik.Forms
{
    /// <summary>
    /// 展示 3101/3102 事前事中分析的违规提示（output.result），逐条选择处理方式并填写原因；
    /// 确定后 jaWarns 为 3103 反馈的 warns（warn_rslt_id、dspo_way、dspo_way_rea）。
    /// </summary>
    public class PreAndInProcessAnalysisForm : Form
    {
        /// <summary>
        /// Stays an empty array on Cancel or when a failed check stops the OK handler.
        /// </summary>
        public JArray jaWarns = new JArray();
        public DataGridView dgvWarns;
        private DataTable dtWarns;
        private DataTable dtWay;
        private Button btnOK;
        private Button btnCancel;

        public PreAndInProcessAnalysisForm(JObject centerRtn)
        {
            Text = "医保事前事中分析提示";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(860, 380);

            string[,] cols =
            {
                { "warn_rslt_id", "违规标识" }, { "rule_name", "规则名称" }, { "vola_cont", "违规内容" }, { "sev_deg", "严重程度" },
                { "vola_amt", "违规金额" }, { "dspo_way", "处理方式" }, { "dspo_way_rea", "处理原因" }
            };
            dtWarns = new DataTable();
            for (int i = 0; i < cols.GetLength(0); i++) dtWarns.Columns.Add(cols[i, 0]);
            // output.result must parse as a JSON array, otherwise JArray.Parse throws and the form
            // is not built. Each item's jr_id fills the warn_rslt_id column.
            foreach (JToken w in JArray.Parse(JsonHelper.getDestValue(centerRtn, "output.result")))
            {
                dtWarns.Rows.Add((w["jr_id"] ?? "").ToString(), (w["rule_name"] ?? "").ToString(), (w["vola_cont"] ?? "").ToString(),
                    (w["sev_deg"] ?? "").ToString(), (w["vola_amt"] ?? "").ToString(), "", "");
            }

            Controls.Add(new Label { Text = "以下明细存在医保违规提示，请逐条选择处理方式；继续执行须填写原因。", Location = new Point(12, 10), Size = new Size(836, 20) });
            dgvWarns = new DataGridView
            {
                Location = new Point(12, 34), Size = new Size(836, 296), AutoGenerateColumns = false, RowHeadersVisible = false,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, EditMode = DataGridViewEditMode.EditOnEnter
            };
            // Code/Name pairs behind the drop-down column: the bound value is Code and the visible
            // text is Name.
            dtWay = new DataTable();
            dtWay.Columns.Add("Code");
            dtWay.Columns.Add("Name");
            dtWay.Rows.Add("1", "继续执行");
            dtWay.Rows.Add("2", "返回修改");
            // Widths run parallel to cols, one per column.
            int[] widths = { 90, 140, 220, 70, 70, 90, 150 };
            for (int i = 0; i < cols.GetLength(0); i++)
            {
                // Only dspo_way becomes a drop-down and only dspo_way_rea stays editable; every
                // other text column is read-only.
                DataGridViewColumn col = cols[i, 0] == "dspo_way"
                    ? new DataGridViewComboBoxColumn { DataSource = dtWay, ValueMember = "Code", DisplayMember = "Name" }
                    : (DataGridViewColumn)new DataGridViewTextBoxColumn { ReadOnly = cols[i, 0] != "dspo_way_rea" };
                col.Name = col.DataPropertyName = cols[i, 0];
                col.HeaderText = cols[i, 1];
                col.Width = widths[i];
                dgvWarns.Columns.Add(col);
            }
            dgvWarns.DataSource = dtWarns;
            Controls.Add(dgvWarns);

            btnOK = new Button { Text = "确定", Location = new Point(692, 342), Size = new Size(75, 26) };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "取消", Location = new Point(773, 342), Size = new Size(75, 26), DialogResult = DialogResult.Cancel };
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Commits a cell still being edited, so its value reaches dtWarns before the rows are
            // read.
            dgvWarns.EndEdit();
            JArray ja = new JArray();
            foreach (DataRow dr in dtWarns.Rows)
            {
                string way = dr["dspo_way"].ToString(), rea = dr["dspo_way_rea"].ToString().Trim();
                // Mono 的下拉单元格提交的是显示名称，换回处理方式代码
                foreach (DataRow w in dtWay.Select("Name = '" + way + "'")) way = w["Code"].ToString();
                // No choice is rejected, choice 1 needs a reason, and choice 2 accepts an empty
                // one. The first failing row shows a message and nothing is returned.
                if (way == "" || (way == "1" && rea == ""))
                {
                    MessageBox.Show("请为违规提示“" + dr["rule_name"] + "”" + (way == "" ? "选择处理方式" : "填写处理原因") + "！");
                    return;
                }
                JObject jo = new JObject();
                jo.Add("warn_rslt_id", dr["warn_rslt_id"].ToString());
                jo.Add("dspo_way", way);
                jo.Add("dspo_way_rea", rea);
                ja.Add(jo);
            }
            // Assigned only after every row passes, so a partial list never reaches the caller;
            // with no warnings the result is an empty array.
            jaWarns = ja;
            DialogResult = DialogResult.OK;
        }
    }
}
