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
            foreach (JObject row in rows.OfType<JObject>())
                foreach (JProperty p in row.Properties())
                    if (!dt.Columns.Contains(p.Name)) dt.Columns.Add(p.Name);
            foreach (JObject row in rows.OfType<JObject>())
            {
                DataRow dr = dt.NewRow();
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
            parent.Controls.Add(dgv);
            return dgv;
        }

        /// <summary>
        /// 表格当前选中行的字段值，未选中时为null
        /// </summary>
        public static DataRow Chosen(DataGridView dgv)
        {
            if (dgv.SelectedRows.Count == 0) return null;
            return (dgv.SelectedRows[0].DataBoundItem as DataRowView)?.Row;
        }
    }
}
