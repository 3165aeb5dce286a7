/*
 * Gives entity classes two reflection-driven helpers: one turns properties tagged with both
 * DisplayName and StringLength into DataGridView text columns, the other copies properties tagged
 * with a LINQ to SQL Column into a JObject keyed by the column name. Widths are counted in UTF-8
 * bytes by CalculateVarCharLength, first from the attributes when columns are built, later from
 * cell contents through the CellValueChanged handler that SetHeaderText attaches.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data.Linq.Mapping;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace DordaVik.Entity
{
    /// <summary>
    /// 实体基类
    /// </summary>
    public class EntityBase
    {

        /// <summary>
        /// 添加列
        /// </summary>
        /// <param name="dgv"></param>
        /// <param name="headerText"></param>
        /// <param name="dataPropertyName"></param>
        /// <param name="width"></param>
        protected void AddDGVColumn(DataGridView dgv, string headerText, string dataPropertyName, int width = 120, bool isAdapter = false)
        {
            DataGridViewColumn column = new DataGridViewTextBoxColumn();
            column.HeaderText = headerText;
            column.Width = width;
            column.DataPropertyName = dataPropertyName;
            column.Name = dataPropertyName;
            // Auto-sizing overrides the fixed width set above; SetHeaderText asks for it only when
            // the computed width exceeds 200.
            if (isAdapter) column.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;//根据单元格显示内容进行调整
            dgv.Columns.Add(column);
        }

        public void SetHeaderText(DataGridView dgv, Font font)
        {
            //获取实体类对象中的所有属性
            Type type = this.GetType();
            PropertyInfo[] properties = type.GetProperties();

            // Turning off auto generation and clearing first means the grid shows only the columns
            // built below, even when this is called again on the same grid.
            dgv.AutoGenerateColumns = false;
            dgv.Columns.Clear();
            dgv.Font = font;

            //遍历显示名称
            foreach (PropertyInfo property in properties)
            {
                //获取显示名
                DisplayNameAttribute displayNameAttribute = property.GetCustomAttribute<DisplayNameAttribute>();
                string headerText;
                if (displayNameAttribute != null)
                {
                    headerText = displayNameAttribute.DisplayName;
                }
                else
                {
                    // Properties without DisplayName, or (below) without StringLength, get no
                    // column at all.
                    continue;
                }
                //获取文本长度
                int textLength = CalculateVarCharLength(headerText);

                //获取最大长度
                StringLengthAttribute stringLengthAttribute = property.GetCustomAttribute<StringLengthAttribute>();
                int maxLength;
                if (stringLengthAttribute != null)
                {
                    maxLength = stringLengthAttribute.MaximumLength;
                }
                else
                {
                    continue;
                }

                // Width is 6.5 pixels per unit of the larger of the two lengths: a 6-byte header
                // over StringLength 10 gives (int)65.0 = 65.
                int colWidth = maxLength > textLength ? (int)(maxLength * 6.5) : (int)(textLength * 6.5);　　//实际字符数和中文字符数转换为字符数
                bool isAdapter = colWidth > 200;
                AddDGVColumn(dgv, headerText, property.Name, colWidth, isAdapter);
            }

            //添加根据表头和内容自动调整宽度（先去掉上次调用挂上的，避免重复）
            dgv.CellValueChanged -= new DataGridViewCellEventHandler(DataGridView_CellValueChanged);
            // Removing the handler before adding it keeps exactly one subscription per grid;
            // because the handler is a static method, the two delegates compare equal.
            dgv.CellValueChanged += new DataGridViewCellEventHandler(DataGridView_CellValueChanged);
        }

        /// <summary>
        /// 显示字符长度
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static int CalculateVarCharLength(string input)
        {
            Encoding encoding = Encoding.UTF8;

            // Counts UTF-8 bytes, so ASCII letters count 1 and common Chinese characters 3; "姓名"
            // gives 6. A null input makes GetBytes throw.
            byte[] bytes = encoding.GetBytes(input);
            return bytes.Length;
        }

        /// <summary>
        /// 转换成对应的数据库格式
        /// </summary>
        /// <returns></returns>
        public JObject ConvertToDBJson()
        {
            //获取实体类对象中的所有属性
            Type type = this.GetType();
            PropertyInfo[] properties = type.GetProperties();

            JObject dBJson = new JObject();
            foreach (PropertyInfo property in properties)
            {

                ColumnAttribute ca = property.GetCustomAttribute<System.Data.Linq.Mapping.ColumnAttribute>();
                if (ca == null) continue;


                string name = ca.Name;
                object value = property.GetValue(this, null);
                // A null property value becomes an explicit JSON null so the key still appears in
                // the output.
                JToken value_new = value == null ? JValue.CreateNull() : JToken.FromObject(value);//属性值 JValue.CreateNull()，避免之间Add时，null被忽略
                // JObject.Add throws if two properties map to the same column name.
                dBJson.Add(name, value_new);
            }
            return dBJson;
        }

        //实现表头根据内容自动调整宽度
        private static void DataGridView_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            //避免报错
            if (e.RowIndex == -1 && e.ColumnIndex == -1)
            {
                // Adjustment runs only when the event reports row and column index both -1; an
                // edit to an actual cell, with indices 0 or above, leaves widths unchanged.
                AdjustColumnWidths((DataGridView)sender);
            }
        }

        /// <summary>
        /// 调整列宽
        /// </summary>
        /// <param name="dataGridView"></param>
        private static void AdjustColumnWidths(DataGridView dataGridView)
        {
            //遍历所有列
            for (int i = 0; i < dataGridView.Columns.Count; i++)
            {
                //将当前列
                DataGridViewColumn column = dataGridView.Columns[i];

                //获取表头
                string headerText = column.HeaderText;

                //使用 byte 计算表头宽度
                float headerWidth = CalculateVarCharLength(headerText);

                float maxColumnWidth = headerWidth;

                // 遍历当前列的所有行，查找最大宽度
                foreach (DataGridViewRow row in dataGridView.Rows)
                {
                    // The new-row placeholder and empty or null cells are skipped, so they never
                    // widen the column beyond its header.
                    if (!row.IsNewRow && !string.IsNullOrEmpty(row.Cells[i].Value?.ToString()))
                    {
                        // Example: a 12-byte header and a longest cell of 20 ASCII characters give
                        // a width of 20 + 5 = 25 pixels.
                        float cellWidth = CalculateVarCharLength(row.Cells[i].Value.ToString());
                        maxColumnWidth = Math.Max(maxColumnWidth, cellWidth);
                    }
                }

                // 设置列宽为最大宽度（包括表头）
                column.Width = (int)Math.Ceiling(maxColumnWidth) + 5; // 加一些额外的宽度
            }
        }
    }
}
