/*
 * Lists insurance settlement records and prints one as a settlement slip. The constructor queries
 * through MIIrisServices, for either today's range or one visit, and binds the returned data array
 * to the grid; a failed query throws, so the form is never shown. Printing queries the chosen
 * settlement's items and renders them into text lines with checklist. printPage then draws those
 * lines page by page, with printIndex carrying the position between PrintPage events.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DordaVik.Business;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Forms
{
    /// <summary>
    /// 结算单打印：就诊（或当天）的医保结算记录，打印选中结算的结算单（费用明细和各项金额）到默认打印机
    /// </summary>
    public class SettlementChecklist : Form
    {
        public DataGridView dgvSettlRecord;
        public Button btnOK;
        public Button btnCancel;
        /// <summary>最近一次打印的结算单各行</summary>
        public List<string> printLines = new List<string>();
        MIIrisServices mIS = new MIIrisServices();
        /// <summary>
        /// Index of the next line to draw. btnPrint_Click resets it, and printPage advances it
        /// across pages.
        /// </summary>
        int printIndex;

        /// <summary>当天的结算记录</summary>
        public SettlementChecklist() : this(null)
        {
        }

        /// <summary>insuAdmObj（admID、mdtrt_id）所指就诊的结算记录</summary>
        public SettlementChecklist(JObject admObj)
        {
            this.Text = "医保结算单打印";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(900, 420);

            dgvSettlRecord = FormData.NewGrid(this, new Point(12, 12), new Size(876, 356));
            btnOK = new Button { Text = "打印", Location = new Point(732, 380), Size = new Size(75, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnOK.Click += btnPrint_Click;
            btnCancel = new Button { Text = "关闭", Location = new Point(813, 380), Size = new Size(75, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            JObject jo = new JObject();
            // Without a visit, both ends of the date range are today, so only that day's records
            // are listed. With a visit, its admID and mdtrt_id are sent instead.
            if (admObj == null)
            {
                jo.Add("begndate", DateTime.Today.ToString("yyyy-MM-dd"));
                jo.Add("enddate", DateTime.Today.ToString("yyyy-MM-dd"));
            }
            else
            {
                jo.Add("Adm_Dr", JsonHelper.getDestValue(admObj, "admID"));
                jo.Add("MdtrtID", JsonHelper.getDestValue(admObj, "mdtrt_id"));
            }
            string outParam;
            // A failed query raises an exception carrying outParam, so whoever creates this form
            // receives it.
            if (mIS.querySettlementList(jo, out outParam) != 0) throw new Exception(outParam);
            // The data member is cast to JArray, so the response must carry it as an array.
            dgvSettlRecord.DataSource = FormData.ToTable((JArray)JObject.Parse(outParam)["data"]);
        }

        /// <summary>
        /// 打印选中的结算（只有一条记录时打印该条）
        /// </summary>
        public void btnPrint_Click(object sender, EventArgs e)
        {
            DataTable dt = (DataTable)dgvSettlRecord.DataSource;
            // Falls back to the single row only when nothing is chosen and exactly one record
            // exists; with several records and no choice nothing prints.
            DataRow row = FormData.Chosen(dgvSettlRecord) ?? (dt.Rows.Count == 1 ? dt.Rows[0] : null);
            if (row == null)
            {
                MessageBox.Show("请先选中要打印的结算记录！");
                return;
            }
            string outParam;
            if (mIS.querySettlementItems(row["SettlementID"].ToString(), out outParam) != 0)
            {
                MessageBox.Show(outParam, "打印失败");
                return;
            }
            // printIndex goes back to 0 before Print so each print starts at the first line;
            // printLines keeps the last slip's text for callers.
            printLines = checklist(JObject.Parse(outParam));
            printIndex = 0;
            PrintDocument pd = new PrintDocument();
            pd.DocumentName = "医保结算单" + row["SettlementID"];
            pd.PrintPage += printPage;
            // Print raises PrintPage once per page until a handler sets HasMorePages to false.
            pd.Print();
        }

        /// <summary>
        /// 结算单内容：抬头、费用明细、各项金额
        /// </summary>
        List<string> checklist(JObject jo)
        {
            JToken s = jo["settlement"];
            List<string> lines = new List<string>();
            lines.Add(Global.inf.hospitalName + " 医疗保障结算单");
            lines.Add("姓名：" + s["PatName"] + "    人员编号：" + s["PersonNO"] + "    险种：" + s["InsuranceType"] + "    医疗类别：" + s["MedicalType"]);
            lines.Add("就诊ID：" + s["MdtrtID"] + "    结算ID：" + s["SettlementID"]);
            lines.Add("结算时间：" + s["SettlementTime"]);
            lines.Add("");
            // The header and detail lines carry five tab-separated cells to match the five column
            // positions in printPage; the other lines have no tab.
            lines.Add("医保编码\t项目名称\t数量\t单价\t金额");
            foreach (JToken f in jo["items"])
                lines.Add(f["InsuCode"] + "\t" + f["InsuName"] + "\t" + f["Cnt"] + "\t" + f["Pric"] + "\t" + f["Sumamt"]);
            lines.Add("");
            lines.Add("医疗费总额：" + s["Sumamt"] + "    全自费：" + s["FullOwnPayAmount"] + "    超限价：" + s["OverLimitAmount"] + "    先行自付：" + s["PreSelfPayAmount"]);
            lines.Add("基金支付：" + s["FundPaySumamt"] + "    统筹支付：" + s["HifpPay"] + "    个人账户支付：" + s["AccountPay"] + "    现金支付：" + s["CashPay"]);
            lines.Add("账户余额：" + s["Balance"] + "    打印时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return lines;
        }

        void printPage(object sender, PrintPageEventArgs e)
        {
            // 页面坐标为百分之一英寸；Mono 打印时按磅（1/72 英寸）画，把位置缩放回来（字形不随之缩放，字号仍为 10）
            if (Type.GetType("Mono.Runtime") != null) e.Graphics.ScaleTransform(0.72f, 0.72f);
            using (Font font = new Font("宋体", 10))
            {
                float y = e.MarginBounds.Top;
                // A line is drawn only if it fits above the bottom margin; the rest wait for the
                // next page.
                while (printIndex < printLines.Count && y + font.Height <= e.MarginBounds.Bottom)
                {
                    // 明细行按制表符分列
                    string[] cells = printLines[printIndex++].Split('\t');
                    // Column starts as fractions of the printable width. With a width of 650, the
                    // third cell starts 422.5 units right of the left margin, while single-cell
                    // lines start at the margin.
                    float[] x = { 0, 0.35f, 0.65f, 0.75f, 0.87f };
                    for (int i = 0; i < cells.Length; i++)
                        e.Graphics.DrawString(cells[i], font, Brushes.Black, e.MarginBounds.Left + e.MarginBounds.Width * (cells.Length == 1 ? 0 : x[i]), y);
                    // Each line advances by the font height plus 4 units of spacing.
                    y += font.Height + 4;
                }
            }
            // True makes the printing request another page, which resumes at printIndex.
            e.HasMorePages = printIndex < printLines.Count;
        }
    }
}
