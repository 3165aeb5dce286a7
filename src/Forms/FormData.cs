/*
 * Shared helpers for the forms. ToTable turns a JSON array of objects into a DataTable of text
 * columns. NewGrid creates a read-only, single-row-select grid that renames bound columns to
 * Chinese headers from a fixed map. Chosen returns the DataRow behind a grid's selected row, which
 * works for grids bound to a DataTable such as the one ToTable produces.
 */
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace DordaVik.Forms
{
    /// <summary>
    /// 界面共用：JSON行转表格数据、只读表格
    /// </summary>
    internal static class FormData
    {
        /// <summary>
        /// JSON对象数组转为DataTable，列为各行字段的并集，值按文本
        /// </summary>
        public static DataTable ToTable(JArray rows)
        {
            DataTable dt = new DataTable();
            // The first pass collects the union of field names in first-seen order, so objects
            // with differing fields fit one table. Elements that are not objects are skipped in
            // both passes.
            foreach (JObject row in rows.OfType<JObject>())
                foreach (JProperty p in row.Properties())
                    if (!dt.Columns.Contains(p.Name)) dt.Columns.Add(p.Name);
            foreach (JObject row in rows.OfType<JObject>())
            {
                DataRow dr = dt.NewRow();
                // Null becomes an empty string, nested objects and arrays become compact JSON
                // text, and other values become their plain text. Fields a row lacks stay DBNull.
                // For example, [{"a":1},{"b":null}] gives columns a and b; row one has a="1" and b
                // DBNull, and row two has a DBNull and b="".
                foreach (JProperty p in row.Properties())
                    dr[p.Name] = p.Value.Type == JTokenType.Null ? "" : p.Value.Type == JTokenType.Object || p.Value.Type == JTokenType.Array ? p.Value.ToString(Newtonsoft.Json.Formatting.None) : p.Value.ToString();
                dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>
        /// 只读、整行选择的表格
        /// </summary>
        public static DataGridView NewGrid(Control parent, Point location, Size size)
        {
            DataGridView dgv = new DataGridView
            {
                Location = location,
                Size = size,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            dgv.DataBindingComplete += (s, e) =>
            {
                string text;
                foreach (DataGridViewColumn c in dgv.Columns)
                    if (Headers.TryGetValue(c.DataPropertyName, out text)) c.HeaderText = text;
            };
            parent.Controls.Add(dgv);
            return dgv;
        }

        /// <summary>
        /// 平台、HIS字段的中文列名
        /// </summary>
        static readonly Dictionary<string, string> Headers = new Dictionary<string, string>
        {
            { "admID", "就诊ID" }, { "psn_no", "人员编号" }, { "Business", "业务" }, { "State", "状态" }, { "PatName", "姓名" }, { "PersonNO", "人员编号" }, { "Adm_Dr", "就诊ID" }, { "AdmType", "登记类别" },
            { "MdtrtID", "医保就诊ID" }, { "SettlementID", "结算ID" }, { "Amount", "金额" }, { "insuplc_admdvs", "参保地" }, { "CenterValid", "中心有效" },
            { "PlatformValid", "平台有效" }, { "CancelInfNO", "冲正交易" }, { "CancelID", "撤销结算ID" }, { "LogTime", "交易时间" },
            { "InsuranceType", "险种" }, { "MedicalType", "医疗类别" }, { "SettlementTime", "结算时间" }, { "Sumamt", "医疗费总额" },
            { "FundPaySumamt", "基金支付" }, { "AccountPay", "个人账户支付" }, { "CashPay", "现金支付" },
            { "HisCode", "HIS项目编码" }, { "HisName", "HIS项目名称" }, { "Spec", "规格" }, { "Pric", "单价" }, { "InsuCode", "医保编码" }, { "InsuName", "医保名称" },
            { "feedetl_sn", "明细流水号" }, { "medins_list_codg", "HIS项目编码" }, { "medins_list_name", "HIS项目名称" }, { "med_list_codg", "医保编码" },
            { "med_list_name", "医保名称" }, { "spec", "规格" }, { "cnt", "数量" }, { "pric", "单价" }, { "det_item_fee_sumamt", "金额" }, { "validFlag", "有效标志" },
            { "fee_ocur_time", "费用发生时间" }, { "bilg_dept_name", "开单科室" }, { "bilg_dr_name", "开单医生" }, { "drord_no", "处方号" }
        };

        /// <summary>
        /// 表格当前选中行的字段值，未选中时为null
        /// </summary>
        public static DataRow Chosen(DataGridView dgv)
        {
            if (dgv.SelectedRows.Count == 0) return null;
            // Also returns null when the bound item is not a DataRowView, for example in a grid
            // bound to a typed list.
            return (dgv.SelectedRows[0].DataBoundItem as DataRowView)?.Row;
        }
    }
}
