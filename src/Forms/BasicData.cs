using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DordaVik.Business;
using DordaVik.Entity.Base;
using DordaVik.Helper;

namespace DordaVik.Forms
{
    /// <summary>
    /// 基础数据（医保对照）：医保平台的医保目录与HIS收费项目，选中两者保存对照（费用上传按此转换）；目录从中心下载后导入医保平台
    /// </summary>
    public class BasicData : Form
    {
        public ComboBox cbxListType;
        public TextBox tbKeyword;
        public DataGridView dgvDirectory;
        public DataGridView dgvHisItem;
        public Label lblInfo;
        public Button btnQuery;
        public Button btnDownload;
        public Button btnOK;
        public Button btnCancel;
        MIIrisServices mIS = new MIIrisServices();

        public BasicData()
        {
            this.Text = "基础数据—医保对照";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(1100, 600);

            this.Controls.Add(new Label { Text = "目录类别", Location = new Point(12, 15), Size = new Size(60, 20) });
            cbxListType = new ComboBox { Location = new Point(76, 12), Size = new Size(160, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            cbxListType.Items.AddRange(new object[] { "1301 101 西药中成药", "1302 102 中药饮片", "1305 201 医疗服务项目", "1306 301 医用耗材" });
            cbxListType.SelectedIndex = 0;
            this.Controls.Add(cbxListType);
            this.Controls.Add(new Label { Text = "关键字", Location = new Point(252, 15), Size = new Size(50, 20) });
            tbKeyword = new TextBox { Location = new Point(306, 12), Size = new Size(180, 24) };
            this.Controls.Add(tbKeyword);
            btnQuery = new Button { Text = "查询", Location = new Point(496, 10), Size = new Size(75, 28) };
            btnQuery.Click += (s, e) => query();
            this.Controls.Add(btnQuery);
            btnDownload = new Button { Text = "下载目录", Location = new Point(577, 10), Size = new Size(90, 28) };
            btnDownload.Click += btnDownload_Click;
            this.Controls.Add(btnDownload);

            this.Controls.Add(new Label { Text = "医保目录", Location = new Point(12, 46), Size = new Size(300, 20) });
            dgvDirectory = FormData.NewGrid(this, new Point(12, 68), new Size(640, 470));
            dgvDirectory.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.Controls.Add(new Label { Text = "HIS收费项目（已对照的显示医保编码）", Location = new Point(664, 46), Size = new Size(420, 20) });
            dgvHisItem = FormData.NewGrid(this, new Point(664, 68), new Size(424, 470));

            lblInfo = new Label { Location = new Point(12, 552), Size = new Size(800, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            this.Controls.Add(lblInfo);
            btnOK = new Button { Text = "对照", Location = new Point(932, 558), Size = new Size(75, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "关闭", Location = new Point(1013, 558), Size = new Size(75, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            query();
        }

        /// <summary>下载交易号（13xx）</summary>
        string funNO
        {
            get { return cbxListType.Text.Substring(0, 4); }
        }

        /// <summary>目录类别（医保目录的 HisType）</summary>
        string listType
        {
            get { return cbxListType.Text.Substring(5, 3); }
        }

        /// <summary>
        /// 按目录类别和关键字查询医保目录与HIS收费项目
        /// </summary>
        public void query()
        {
            string outParam;
            if (mIS.queryDirectory(listType, tbKeyword.Text.Trim(), out outParam) != 0)
            {
                lblInfo.Text = outParam;
                return;
            }
            List<MedInsuDirectory> directory = JObject.Parse(outParam)["data"].ToObject<List<MedInsuDirectory>>();
            dgvDirectory.DataSource = directory;
            if (mIS.queryHisItem(tbKeyword.Text.Trim(), out outParam) != 0)
            {
                lblInfo.Text = outParam;
                return;
            }
            dgvHisItem.DataSource = FormData.ToTable((JArray)JObject.Parse(outParam)["data"]);
            lblInfo.Text = "医保目录 " + directory.Count + " 条，HIS收费项目 " + dgvHisItem.Rows.Count + " 条";
        }

        /// <summary>
        /// 选中的HIS项目对照到选中的医保目录
        /// </summary>
        public int match(out string errMsg)
        {
            MedInsuDirectory insu = dgvDirectory.SelectedRows.Count == 0 ? null : dgvDirectory.SelectedRows[0].DataBoundItem as MedInsuDirectory;
            DataRow his = FormData.Chosen(dgvHisItem);
            if (insu == null || his == null)
            {
                errMsg = "请先选中一条医保目录和一条HIS收费项目！";
                return -1;
            }
            if (mIS.saveMapping(his["HisCode"].ToString(), his["HisName"].ToString(), insu.Code, insu.Name, out errMsg) != 0) return -1;
            errMsg = "已对照：" + his["HisCode"] + " " + his["HisName"] + " → " + insu.Code + " " + insu.Name;
            return 0;
        }

        /// <summary>
        /// 从中心下载当前类别的目录（HisMainBusiness.DownloadDirectory），解压后的文件导入医保平台
        /// </summary>
        public int download(out string errMsg)
        {
            JObject joData = new JObject();
            joData.Add("ver", "0");
            JObject joInput = new JObject();
            joInput.Add("data", joData);
            JObject joRtn = new HisMainBusiness().DownloadDirectory(funNO, JsonHelper.setCenterInpar(funNO, joInput));
            if (JsonHelper.parseIrisRtnValue(joRtn, out errMsg) != 0) return -1;
            string outParam;
            Dictionary<string, string> levels = new Dictionary<string, string>();
            if (mIS.getDictionary("chrg_item_lv", out outParam) == 0)
                foreach (JToken d in JObject.Parse(outParam)["data"]) levels[d["Code"].ToString()] = d["Name"].ToString();
            JArray rows = new JArray();
            foreach (string file in Directory.GetFiles(joRtn["filePath"].ToString()))
            {
                // 目录文件：首行字段名，制表符分隔
                string[] lines = File.ReadAllLines(file);
                string[] names = lines[0].Split('\t');
                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].Trim() == "") continue;
                    string[] values = lines[i].Split('\t');
                    JObject jo = new JObject();
                    for (int c = 0; c < names.Length && c < values.Length; c++)
                        if (Columns.ContainsKey(names[c])) jo[Columns[names[c]]] = values[c];
                    jo["HisTypeName"] = cbxListType.Text.Substring(9);
                    string level;
                    if (levels.TryGetValue(jo.Value<string>("ChargeItemLevel") ?? "", out level)) jo["ChargeItemLevelName"] = level;
                    rows.Add(jo);
                }
            }
            if (mIS.saveDirectory(rows, out errMsg) != 0) return -1;
            errMsg = "已下载并导入" + cbxListType.Text.Substring(9) + "目录 " + rows.Count + " 条";
            return 0;
        }

        /// <summary>
        /// 目录文件字段 → 医保平台目录（MedInsuDirectory）字段
        /// </summary>
        static readonly Dictionary<string, string> Columns = new Dictionary<string, string>
        {
            { "hilist_code", "Code" }, { "hilist_name", "Name" }, { "spec", "Specification" }, { "unit", "UnitOfValuation" }, { "list_type", "HisType" },
            { "med_chrgitm_type", "ChargeItemType" }, { "chrg_item_lv", "ChargeItemLevel" }, { "selfpay_prop", "SelfPercent" },
            { "pric_uplmt_amt", "CeilingPrice" }, { "vali_flag", "ValidFlag" }, { "ver", "VersionNO" }
        };

        private void btnOK_Click(object sender, EventArgs e)
        {
            string errMsg;
            int rtn = match(out errMsg);
            if (rtn == 0) query();
            MessageBox.Show(errMsg, rtn == 0 ? "提示" : "对照失败");
        }

        private void btnDownload_Click(object sender, EventArgs e)
        {
            string errMsg;
            int rtn = download(out errMsg);
            if (rtn == 0) query();
            MessageBox.Show(errMsg, rtn == 0 ? "提示" : "下载目录失败");
        }
    }
}
