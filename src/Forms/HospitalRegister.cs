/*
 * Fetches this institution's registration record from the center with transaction 1201, using the
 * hospital number and name from Global.inf, and shows five of its fields read-only. Loading runs
 * once in the constructor. On failure the error appears in red and the fields stay empty, but OK
 * stays available either way. joMedins keeps the first returned record, or an empty object, for
 * the caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Forms
{
    /// <summary>
    /// 医疗机构备案：从中心获取本机构的备案信息（1201）并显示，确定以OK关闭
    /// </summary>
    public class HospitalRegister : Form
    {
        public TextBox tbCode;
        public TextBox tbName;
        public TextBox tbUscc;
        public TextBox tbType;
        public TextBox tbLevel;
        public Label lblInfo;
        public Button btnOK;
        public Button btnCancel;
        /// <summary>中心返回的机构信息</summary>
        public JObject joMedins = new JObject();

        public HospitalRegister()
        {
            this.Text = "医疗机构备案信息";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 270);

            tbCode = newField("定点机构编号", 0);
            tbName = newField("定点机构名称", 1);
            tbUscc = newField("统一社会信用代码", 2);
            tbType = newField("机构类型", 3);
            tbLevel = newField("医院等级", 4);
            lblInfo = new Label { Location = new Point(12, 196), Size = new Size(436, 30), ForeColor = Color.Red };
            this.Controls.Add(lblInfo);
            btnOK = new Button { Text = "确定", Location = new Point(292, 232), Size = new Size(75, 28), DialogResult = DialogResult.OK };
            btnCancel = new Button { Text = "取消", Location = new Point(373, 232), Size = new Size(75, 28), DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            load();
        }

        /// <summary>
        /// Rows are 36 px apart: row 0 sits at y 12 and row 4 at y 156, which leaves room for
        /// lblInfo at 196 below the last field. Each label sits 3 px lower than its text box so the
        /// two line up.
        /// </summary>
        TextBox newField(string label, int row)
        {
            this.Controls.Add(new Label { Text = label, Location = new Point(12, 15 + row * 36), Size = new Size(120, 20) });
            TextBox tb = new TextBox { Location = new Point(136, 12 + row * 36), Size = new Size(312, 24), ReadOnly = true };
            this.Controls.Add(tb);
            return tb;
        }

        /// <summary>
        /// 1201 医药机构信息获取
        /// </summary>
        void load()
        {
            JObject joInfo = new JObject();
            joInfo.Add("fixmedins_type", "1");
            joInfo.Add("fixmedins_name", Global.inf.hospitalName);
            joInfo.Add("fixmedins_code", Global.inf.hospitalNO);
            JObject joInput = new JObject();
            joInput.Add("medinsinfo", joInfo);
            JObject joRtn = new InvokeHelper().invokeCenterService("1201", JsonHelper.setCenterInpar("1201", joInput));
            string errMsg;
            // parseCenterRtnValue decides success from the center's reply and fills errMsg.
            if (JsonHelper.parseCenterRtnValue(joRtn, out errMsg) != 0)
            {
                lblInfo.Text = "获取备案信息失败：" + errMsg;
                return;
            }
            // Only the first element of output.medinsinfo is used. When that path is missing or is
            // not an object, joMedins falls back to an empty object instead of null.
            joMedins = joRtn.SelectToken("output.medinsinfo[0]") as JObject ?? new JObject();
            tbCode.Text = JsonHelper.getDestValue(joMedins, "fixmedins_code");
            tbName.Text = JsonHelper.getDestValue(joMedins, "fixmedins_name");
            tbUscc.Text = JsonHelper.getDestValue(joMedins, "uscc");
            tbType.Text = JsonHelper.getDestValue(joMedins, "fixmedins_type");
            tbLevel.Text = JsonHelper.getDestValue(joMedins, "hosp_lv");
        }
    }
}
