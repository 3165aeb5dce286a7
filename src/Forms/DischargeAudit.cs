/*
 * Shows two read-only tables supplied by the caller: uploaded fee details above and discharge
 * audit records below. The user's choice comes back only through DialogResult (OK or Cancel); the
 * form itself loads, filters and changes no data. Both grids are built by newGrid, which limits
 * the visible columns to the listed field/header pairs.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace DordaVik.Forms
{
    /// <summary>
    /// 出院费用核查：展示患者已上传的费用明细和出院费用核查记录，确定后继续
    /// </summary>
    public class DischargeAudit : Form
    {
        public DataGridView dgvFee;
        public DataGridView dgvAudit;

        public DischargeAudit(DataTable dtFee, DataTable dtAudit)
        {
            this.Text = "出院费用核查";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(800, 552);

            this.Controls.Add(new Label { Text = "已上传费用明细", Location = new Point(12, 10), Size = new Size(300, 20) });
            // Field names are matched against dtFee's column names, and only these ten pairs
            // become columns, whatever else the table holds.
            dgvFee = newGrid(new Point(12, 32), dtFee,
                "HisName", "项目名称", "InsuCode", "医保编码", "InsuName", "医保名称", "Cnt", "数量", "Pric", "单价", "Sumamt", "金额",
                "ChargeItemLevel", "收费等级", "FullOwnPayAmount", "全自费", "OverLimitAmount", "超限价", "FeeOcurTime", "费用时间");
            this.Controls.Add(new Label { Text = "出院费用核查记录", Location = new Point(12, 262), Size = new Size(300, 20) });
            dgvAudit = newGrid(new Point(12, 284), dtAudit,
                "NodeType", "节点(2入院/3出院)", "State", "状态", "UpdateTime", "时间", "Content", "核查内容");

            // Both buttons carry a DialogResult, so either one closes the modal dialog without a
            // click handler. AcceptButton and CancelButton map Enter and Esc to them.
            Button btnOK = new Button { Text = "确定", Location = new Point(632, 516), Size = new Size(75, 28), DialogResult = DialogResult.OK };
            Button btnCancel = new Button { Text = "取消", Location = new Point(713, 516), Size = new Size(75, 28), DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// 只读表格，columns 为 字段名、列标题 成对
        /// </summary>
        DataGridView newGrid(Point location, DataTable dt, params string[] columns)
        {
            // Each grid is 220 px tall. The fee grid starts at y 32 and ends at 252, just above
            // the second label at 262. The audit grid starts at y 284 and ends at 504, above the
            // buttons at 516.
            DataGridView dgv = new DataGridView
            {
                Location = location,
                Size = new Size(776, 220),
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = false
            };
            // Pairs are read two at a time, so columns must have an even length; an odd count
            // makes columns[i + 1] run past the end.
            for (int i = 0; i < columns.Length; i += 2)
            {
                dgv.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = columns[i], HeaderText = columns[i + 1] });
            }
            // AutoGenerateColumns is off, so binding dt adds no columns beyond those created in
            // the loop.
            dgv.DataSource = dt;
            this.Controls.Add(dgv);
            return dgv;
        }
    }
}
