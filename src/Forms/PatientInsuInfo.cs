/*
 * Builds a fixed-size dialog that shows a patient's converted personal record. Eight basic fields
 * appear as caption/value label pairs, and the insured-status and identity records appear as two
 * read-only grids. The constructor takes result from the converted JSON only when
 * parseIrisRtnValue returns 0. Otherwise every label and grid stays empty and the error text is
 * shown in red above the buttons. newGrid and addColumns build each grid, and value supplies every
 * displayed string by the same lookup rule. The OK handler turns the current grid rows into
 * indexes that the caller reads after the dialog closes.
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
    /// 展示 1101 人员信息（经平台 09010054 编码转换，result 下 baseinfo、insuinfo、idetinfo）：基本信息、参保信息、身份信息；
    /// 确定后 insuInfoIndex、idInfoIndex 为所选行在 output.insuinfo、output.idetinfo 中的序号。
    /// </summary>
    public class PatientInsuInfo : Form
    {
        /// <summary>
        /// Both indexes stay 0 unless the OK handler runs to completion, so they only carry a
        /// choice when the dialog returned OK.
        /// </summary>
        public int insuInfoIndex = 0;
        public int idInfoIndex = 0;
        public DataGridView dgvInsuInfo;
        public DataGridView dgvIdetInfo;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// Pairs of JSON field name and caption; the order fixes each pair's slot in the
        /// basic-information box.
        /// </summary>
        private static readonly string[,] baseItems =
        {
            { "psn_name", "姓名" }, { "gend", "性别" }, { "age", "年龄" }, { "brdy", "出生日期" },
            { "psn_no", "人员编号" }, { "naty", "民族" }, { "psn_cert_type", "证件类型" }, { "certno", "证件号码" }
        };

        public PatientInsuInfo(JObject convertedPatInfo)
        {
            Text = "患者参保信息";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 520);

            string err;
            // Starts as an empty object, so on a failed parse every output[...] lookup gives null,
            // which value and addColumns turn into empty text and empty grids.
            JObject output = new JObject();
            int rc = JsonHelper.parseIrisRtnValue(convertedPatInfo, out err);
            if (rc == 0)
                output = JObject.Parse(JsonHelper.getDestValue(convertedPatInfo, "result"));

            GroupBox gbBase = new GroupBox { Text = "基本信息", Location = new Point(12, 8), Size = new Size(736, 90) };
            // Four pairs per row, 170 pixels apart and 30 pixels down per row. For example, item 5
            // lands at x 180, y 54 with a 98-pixel value label, and item 7 lands at x 520 with a
            // 140-pixel one, ending at 730 inside the 736-wide box.
            for (int i = 0; i < baseItems.GetLength(0); i++)
            {
                // 最右一栏较宽，放证件号码
                int x = 10 + (i % 4) * 170, y = 24 + (i / 4) * 30, w = i % 4 == 3 ? 140 : 98;
                gbBase.Controls.Add(new Label { Text = baseItems[i, 1] + "：", Location = new Point(x, y), Size = new Size(70, 23), TextAlign = ContentAlignment.MiddleRight });
                gbBase.Controls.Add(new Label { Text = value(output["baseinfo"], baseItems[i, 0]), Location = new Point(x + 70, y), Size = new Size(w, 23), TextAlign = ContentAlignment.MiddleLeft });
            }
            Controls.Add(gbBase);

            Controls.Add(new Label { Text = "参保信息：", Location = new Point(12, 106), Size = new Size(200, 20) });
            dgvInsuInfo = newGrid(new Point(12, 128), new Size(736, 180));
            // Column order here decides both the DataTable layout and the on-screen order, and the
            // first column gets the larger fill weight.
            addColumns(dgvInsuInfo, output["insuinfo"] as JArray, new[,]
            {
                { "insutype", "险种类型" }, { "psn_type", "人员类别" }, { "psn_insu_stas", "参保状态" }, { "balc", "账户余额" },
                { "insuplc_admdvs", "参保地" }, { "emp_name", "单位名称" }, { "psn_insu_date", "参保日期" }, { "cvlserv_flag", "公务员标志" }
            });
            Controls.Add(dgvInsuInfo);

            Controls.Add(new Label { Text = "身份信息：", Location = new Point(12, 316), Size = new Size(200, 20) });
            dgvIdetInfo = newGrid(new Point(12, 338), new Size(736, 130));
            addColumns(dgvIdetInfo, output["idetinfo"] as JArray, new[,]
            {
                { "psn_idet_type", "人员身份类别" }, { "psn_type_lv", "人员类别等级" }, { "begntime", "开始时间" }, { "endtime", "结束时间" }, { "memo", "备注" }
            });
            Controls.Add(dgvIdetInfo);

            // Added only when parsing failed, so a successful record shows no error line.
            if (rc != 0) Controls.Add(new Label { Text = err, ForeColor = Color.Red, Location = new Point(12, 484), Size = new Size(560, 23) });
            // OK has no DialogResult of its own, so the dialog closes only when btnOK_Click sets
            // it; Cancel closes directly.
            btnOK = new Button { Text = "确定", Location = new Point(592, 482), Size = new Size(75, 26) };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "取消", Location = new Point(673, 482), Size = new Size(75, 26), DialogResult = DialogResult.Cancel };
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        private static DataGridView newGrid(Point location, Size size)
        {
            // Read-only, single full-row selection with no add row keeps CurrentRow.Index pointing
            // at a real data row. Columns come only from addColumns because AutoGenerateColumns is
            // off.
            return new DataGridView
            {
                Location = location, Size = size, ReadOnly = true, MultiSelect = false,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
        }

        // 行顺序与原数组一致（不排序），所选行号即数组下标
        private static void addColumns(DataGridView dgv, JArray rows, string[,] cols)
        {
            // Table columns are added in the same order as cols, which lets the fill loop below
            // write by position with dr[i].
            DataTable dt = new DataTable();
            for (int i = 0; i < cols.GetLength(0); i++)
            {
                dt.Columns.Add(cols[i, 0]);
                // DataPropertyName ties each grid column to the table column of the same name.
                // With the eight insured-status columns, the first takes 170/870 of the fill width
                // and each other column 100/870.
                dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = cols[i, 0], DataPropertyName = cols[i, 0], HeaderText = cols[i, 1], SortMode = DataGridViewColumnSortMode.NotSortable, FillWeight = i == 0 ? 170 : 100 });
            }
            // A missing or non-array section arrives as null and yields an empty table instead of
            // an exception.
            foreach (JToken row in rows ?? new JArray())
            {
                DataRow dr = dt.NewRow();
                for (int i = 0; i < cols.GetLength(0); i++) dr[i] = value(row, cols[i, 0]);
                dt.Rows.Add(dr);
            }
            dgv.DataSource = dt;
        }

        // 平台转换后代码字段旁有“字段名_name”的名称，有名称显示名称
        private static string value(JToken row, string field)
        {
            // A non-object row or a missing field gives an empty string. A row holding both x and
            // x_name shows x_name, and a row with only x shows x.
            return ((row as JObject)?[field + "_name"] ?? (row as JObject)?[field] ?? "").ToString();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // CurrentRow is null when the insured-status grid has no rows; the dialog then stays
            // open.
            if (dgvInsuInfo.CurrentRow == null)
            {
                MessageBox.Show("请选择参保信息！");
                return;
            }
            insuInfoIndex = dgvInsuInfo.CurrentRow.Index;
            // An empty identity grid yields index 0, the same value as choosing its first row.
            idInfoIndex = dgvIdetInfo.CurrentRow == null ? 0 : dgvIdetInfo.CurrentRow.Index;
            DialogResult = DialogResult.OK;
        }
    }
}
