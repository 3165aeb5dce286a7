/*
 * Collects the choices for an insurance registration: insurance type, medical category, settlement
 * method and disease type from platform dictionaries, a diagnosis from a caller-supplied table,
 * surgery code and name, four flags and, optionally, the card password. The constructor loads the
 * four dictionaries and reads default flags from Global.pat.ExpContent. The caller then presets
 * selections and sets DtDiagnose before showing the dialog. On OK, btnOK_Click copies the selected
 * codes into the public string fields, checks them and closes with OK, and the caller reads the
 * results from those fields.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DordaVik.Business;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Forms
{
    /// <summary>
    /// 门诊/住院登记及出院登记界面：险种类型、医疗类别、结算方式、病种（平台字典）、诊断、手术、
    /// 外伤等标志和个人账户使用标志。调用方在 ShowDialog 前按代码预选各下拉框（设 Text）并给出 DtDiagnose；
    /// 确定后各选择的代码写入 insuType、med_type、psn_setlway、dise_type_code、diseCodg、diseName 等。
    /// </summary>
    public class OutpatientRegistration : Form
    {
        public ComboBox dblkcbxInsuranceType;
        public ComboBox dblkcbxMedicalType;
        public ComboBox dblkcbxSettelmentWay;
        public ComboBox dblkcbxDisease;
        public DataGridView dgvDiagnose;
        public TextBox tbOprnOprtCode;
        public TextBox tbOprnOprtName;
        public CheckBox chk_claTrtFlag;
        public CheckBox Chk_TraumaFlag;
        public CheckBox Chk_RelTtpFlag;
        public CheckBox chkAcctUsedFlag;
        public TextBox tbPassword;
        public Label lblPassword;
        private Button btnOK;
        private Button btnCancel;

        // 选择结果（代码）
        public string insuType = "";
        public string med_type = "";
        public string psn_setlway = "";
        public string diseCodg = "";
        public string diseName = "";
        public string dise_type_code = "";
        public string oprn_oprt_code = "";
        public string oprn_oprt_name = "";
        // 个人账户使用标志 1 使用 0 不使用
        public string personAccountUsedFlag = "1";
        // 登记扩展信息（Global.pat.ExpContent）中的标志：分级诊疗、外伤、涉及第三方
        public string claTrtFlag = "0";
        public string traumaFlag = "0";
        public string relTtpFlag = "0";

        public OutpatientRegistration()
        {
            Text = "医保登记";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(700, 470);

            // Errors from all four dictionary loads are appended to this one message and shown
            // once in red below the grid. A failed dictionary leaves its list empty, but the form
            // still opens.
            string errMsg = "";
            dblkcbxInsuranceType = addList("险种类型：", 12, 15, "insutype", ref errMsg);
            dblkcbxMedicalType = addList("医疗类别：", 352, 15, "med_type", ref errMsg);
            dblkcbxSettelmentWay = addList("结算方式：", 12, 50, "psn_setlway", ref errMsg);
            dblkcbxDisease = addList("病    种：", 352, 50, "dise", ref errMsg);

            Controls.Add(new Label { Text = "手术编码：", Location = new Point(12, 88), Size = new Size(85, 23) });
            tbOprnOprtCode = new TextBox { Location = new Point(100, 85), Size = new Size(236, 23) };
            Controls.Add(tbOprnOprtCode);
            Controls.Add(new Label { Text = "手术名称：", Location = new Point(352, 88), Size = new Size(85, 23) });
            tbOprnOprtName = new TextBox { Location = new Point(440, 85), Size = new Size(248, 23) };
            Controls.Add(tbOprnOprtName);

            chk_claTrtFlag = new CheckBox { Text = "分级诊疗", Location = new Point(12, 120), Size = new Size(110, 24) };
            Chk_TraumaFlag = new CheckBox { Text = "外伤", Location = new Point(140, 120), Size = new Size(90, 24) };
            Chk_RelTtpFlag = new CheckBox { Text = "涉及第三方", Location = new Point(250, 120), Size = new Size(120, 24) };
            // Only this box starts checked, matching the default personAccountUsedFlag of "1".
            chkAcctUsedFlag = new CheckBox { Text = "使用个人账户", Checked = true, Location = new Point(390, 120), Size = new Size(130, 24) };
            Controls.AddRange(new Control[] { chk_claTrtFlag, Chk_TraumaFlag, Chk_RelTtpFlag, chkAcctUsedFlag });

            Controls.Add(new Label { Text = "诊断信息（选中的诊断用于登记）：", Location = new Point(12, 152), Size = new Size(400, 20) });
            dgvDiagnose = new DataGridView
            {
                Location = new Point(12, 174), Size = new Size(676, 220), ReadOnly = true, MultiSelect = false, AutoGenerateColumns = false,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // Each column's Name equals its DataPropertyName, so btnOK_Click can read cells by
            // field name. The name column gets twice the fill weight of the others.
            string[,] cols = { { "diag_type_name", "诊断类别" }, { "diag_code", "诊断编码" }, { "diag_name", "诊断名称" }, { "maindiag_flag", "主诊断" } };
            for (int i = 0; i < cols.GetLength(0); i++)
                dgvDiagnose.Columns.Add(new DataGridViewTextBoxColumn { Name = cols[i, 0], DataPropertyName = cols[i, 0], HeaderText = cols[i, 1], FillWeight = i == 2 ? 200 : 100 });
            Controls.Add(dgvDiagnose);

            // The password controls start hidden. The card password is written on OK only if a
            // caller has made tbPassword visible.
            lblPassword = new Label { Text = "卡密码：", Visible = false, Location = new Point(12, 433), Size = new Size(85, 23) };
            tbPassword = new TextBox { PasswordChar = '*', Visible = false, Location = new Point(100, 430), Size = new Size(160, 23) };
            Controls.Add(lblPassword);
            Controls.Add(tbPassword);
            if (errMsg != "") Controls.Add(new Label { Text = errMsg, ForeColor = Color.Red, Location = new Point(12, 402), Size = new Size(676, 20) });

            btnOK = new Button { Text = "确定", Location = new Point(532, 430), Size = new Size(75, 26) };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "取消", Location = new Point(613, 430), Size = new Size(75, 26), DialogResult = DialogResult.Cancel };
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            // 登记扩展信息为 JSON 时读取其中的标志
            try
            {
                // If ExpContent is not valid JSON, the exception is swallowed and the three flags
                // keep "0". Whatever is read here is replaced by the checkbox states when OK is
                // accepted.
                JObject exp = JObject.Parse(Global.pat.ExpContent);
                claTrtFlag = JsonHelper.getDestValue(exp, "cla_trt_flag");
                traumaFlag = JsonHelper.getDestValue(exp, "trum_flag");
                relTtpFlag = JsonHelper.getDestValue(exp, "rel_ttp_flag");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 诊断列表（诊断类别名称、诊断编码、名称、主诊断标志）；主诊断行预先选中
        /// </summary>
        public DataTable DtDiagnose
        {
            set
            {
                // Every grid column missing from the table is added to it, so binding and the
                // Cells lookups by name find each column. Added columns hold DBNull, which reads
                // as an empty string on OK.
                foreach (DataGridViewColumn c in dgvDiagnose.Columns)
                    if (!value.Columns.Contains(c.Name)) value.Columns.Add(c.Name);
                dgvDiagnose.DataSource = value;
                // Setting CurrentCell also selects that row. Rows are matched by index, so the
                // table and grid order must agree. If several rows are flagged "1" the last one
                // wins; if none is flagged, the grid keeps its default current row.
                for (int i = 0; i < value.Rows.Count; i++)
                    if (value.Rows[i]["maindiag_flag"].ToString() == "1") dgvDiagnose.CurrentCell = dgvDiagnose.Rows[i].Cells[0];
            }
        }

        // 下拉框数据源为平台字典（Code、Name），初始不选中
        private ComboBox addList(string label, int x, int y, string dicType, ref string errMsg)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Code");
            dt.Columns.Add("Name");
            string outParam;
            if (new MIIrisServices().getDictionary(dicType, out outParam) != 0)
                errMsg += "获取字典" + dicType + "失败：" + outParam + " ";
            else
                foreach (JToken row in JArray.Parse(JsonHelper.getDestValue(JObject.Parse(outParam), "data")))
                    dt.Rows.Add((string)row["Code"], (string)row["Name"]);
            Controls.Add(new Label { Text = label, Location = new Point(x, y + 3), Size = new Size(85, 23) });
            // DropDownList limits the choice to dictionary entries. Left-column lists start at x
            // 100 with width 236 and right-column lists at x 440 with width 248, so the right
            // column ends at 688, the grid's right edge.
            ComboBox cbx = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(x + 88, y), Size = new Size(x == 12 ? 236 : 248, 23) };
            Controls.Add(cbx);
            cbx.DisplayMember = "Name";
            cbx.ValueMember = "Code";
            cbx.DataSource = dt;
            // Binding a data source selects the first item, so the index is reset to -1 to leave
            // nothing chosen until a caller or the user picks one.
            cbx.SelectedIndex = -1;
            return cbx;
        }

        // 有选中项时取选中项的代码，否则保留调用方给的代码
        private static string chosen(ComboBox cbx, string current)
        {
            // For example, if a caller presets insuType "310" and no list item is selected, "310"
            // is kept; otherwise the selected item's Code replaces it.
            return cbx.SelectedIndex >= 0 ? cbx.SelectedValue.ToString() : current;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // All four codes and the diagnosis are copied before the checks, so a rejected click
            // still leaves these fields updated. The dialog stays open because only the final line
            // sets DialogResult.
            insuType = chosen(dblkcbxInsuranceType, insuType);
            med_type = chosen(dblkcbxMedicalType, med_type);
            psn_setlway = chosen(dblkcbxSettelmentWay, psn_setlway);
            dise_type_code = chosen(dblkcbxDisease, dise_type_code);
            if (dgvDiagnose.CurrentRow != null)
            {
                // A DBNull diagnosis code reads as an empty string and is caught by the check
                // below. With no current row, diseCodg and diseName keep their earlier values.
                diseCodg = dgvDiagnose.CurrentRow.Cells["diag_code"].Value.ToString();
                diseName = dgvDiagnose.CurrentRow.Cells["diag_name"].Value.ToString();
            }
            // Only insurance type, medical category and diagnosis are required; settlement method
            // and disease type may stay empty.
            if (string.IsNullOrEmpty(insuType))
            {
                MessageBox.Show("请选择险种类型！");
                return;
            }
            if (string.IsNullOrEmpty(med_type))
            {
                MessageBox.Show("请选择医疗类别！");
                return;
            }
            if (string.IsNullOrEmpty(diseCodg))
            {
                MessageBox.Show("请选择诊断！");
                return;
            }
            oprn_oprt_code = tbOprnOprtCode.Text.Trim();
            oprn_oprt_name = tbOprnOprtName.Text.Trim();
            personAccountUsedFlag = chkAcctUsedFlag.Checked ? "1" : "0";
            claTrtFlag = chk_claTrtFlag.Checked ? "1" : "0";
            traumaFlag = Chk_TraumaFlag.Checked ? "1" : "0";
            relTtpFlag = Chk_RelTtpFlag.Checked ? "1" : "0";
            if (tbPassword.Visible) Global.pat.card.password = tbPassword.Text;
            DialogResult = DialogResult.OK;
        }
    }
}
