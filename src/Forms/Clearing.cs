using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DordaVik.Business;
using DordaVik.Helper;

namespace DordaVik.Forms
{
    /// <summary>
    /// 对账清算：医保平台某时段、某险种、某清算类别的结算汇总，以3201与中心对总账，显示对账结果
    /// </summary>
    public class Clearing : Form
    {
        public DateTimePicker dtpBegin;
        public DateTimePicker dtpEnd;
        public ComboBox cbxInsuType;
        public ComboBox cbxClrType;
        public TextBox tbResult;
        public Button btnOK;
        public Button btnCancel;
        /// <summary>平台按清算机构的汇总（setl_optins, fixmedins_setl_cnt, medfee_sumamt, fund_pay_sumamt, acct_pay, psn_cash_pay）</summary>
        public JArray jaTotals = new JArray();
        MIIrisServices mIS = new MIIrisServices();
        InvokeHelper invoker = new InvokeHelper();

        public Clearing()
        {
            this.Text = "对账清算";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(640, 420);

            this.Controls.Add(new Label { Text = "开始日期", Location = new Point(12, 15), Size = new Size(70, 20) });
            dtpBegin = new DateTimePicker { Location = new Point(86, 12), Size = new Size(140, 24), Format = DateTimePickerFormat.Short };
            dtpBegin.Value = DateTime.Today.AddDays(1 - DateTime.Today.Day);
            this.Controls.Add(dtpBegin);
            this.Controls.Add(new Label { Text = "结束日期", Location = new Point(246, 15), Size = new Size(70, 20) });
            dtpEnd = new DateTimePicker { Location = new Point(320, 12), Size = new Size(140, 24), Format = DateTimePickerFormat.Short };
            this.Controls.Add(dtpEnd);
            this.Controls.Add(new Label { Text = "险种类型", Location = new Point(12, 49), Size = new Size(70, 20) });
            cbxInsuType = newCombo(new Point(86, 46), "insutype");
            this.Controls.Add(new Label { Text = "清算类别", Location = new Point(246, 49), Size = new Size(70, 20) });
            cbxClrType = newCombo(new Point(320, 46), "clr_type");
            tbResult = new TextBox { Location = new Point(12, 82), Size = new Size(616, 286), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            this.Controls.Add(tbResult);
            btnOK = new Button { Text = "对账", Location = new Point(472, 380), Size = new Size(75, 28) };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "关闭", Location = new Point(553, 380), Size = new Size(75, 28), DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// 医保平台字典下拉框（Code/Name）
        /// </summary>
        ComboBox newCombo(Point location, string type)
        {
            ComboBox cbx = new ComboBox { Location = location, Size = new Size(140, 24), DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name", ValueMember = "Code" };
            this.Controls.Add(cbx);
            string outParam;
            if (mIS.getDictionary(type, out outParam) == 0) cbx.DataSource = FormData.ToTable((JArray)JObject.Parse(outParam)["data"]);
            return cbx;
        }

        /// <summary>
        /// 医保平台结算汇总（按清算机构）
        /// </summary>
        public int sumPlatform(out string errMsg)
        {
            if (cbxInsuType.SelectedValue == null || cbxClrType.SelectedValue == null)
            {
                errMsg = "请选择险种类型和清算类别！";
                return -1;
            }
            if (mIS.sumSettlement(dtpBegin.Value.ToString("yyyy-MM-dd"), dtpEnd.Value.ToString("yyyy-MM-dd"), cbxInsuType.SelectedValue.ToString(), cbxClrType.SelectedValue.ToString(), out errMsg) != 0) return -1;
            jaTotals = (JArray)JObject.Parse(errMsg)["data"];
            return 0;
        }

        /// <summary>
        /// 平台汇总后按清算机构以3201与中心对总账（平台无结算时与中心全部结算对账），结果写入结果框
        /// </summary>
        public int check(out string errMsg)
        {
            if (sumPlatform(out errMsg) != 0) return -1;
            JArray jaCheck = jaTotals.Count > 0 ? jaTotals : new JArray(new JObject { ["setl_optins"] = "", ["fixmedins_setl_cnt"] = 0, ["medfee_sumamt"] = 0, ["fund_pay_sumamt"] = 0, ["acct_pay"] = 0, ["psn_cash_pay"] = 0 });
            StringBuilder sb = new StringBuilder();
            foreach (JObject t in jaCheck)
            {
                JObject joData = new JObject();
                joData.Add("insutype", cbxInsuType.SelectedValue.ToString());
                joData.Add("clr_type", cbxClrType.SelectedValue.ToString());
                joData.Add("setl_optins", t["setl_optins"]);
                joData.Add("stmt_begndate", dtpBegin.Value.ToString("yyyy-MM-dd"));
                joData.Add("stmt_enddate", dtpEnd.Value.ToString("yyyy-MM-dd"));
                joData.Add("medfee_sumamt", t["medfee_sumamt"]);
                joData.Add("fund_pay_sumamt", t["fund_pay_sumamt"]);
                joData.Add("acct_pay", t["acct_pay"]);
                joData.Add("fixmedins_setl_cnt", t["fixmedins_setl_cnt"]);
                JObject joInput = new JObject();
                joInput.Add("data", joData);
                JObject joRtn = invoker.invokeCenterService("3201", JsonHelper.setCenterInpar("3201", joInput));
                if (JsonHelper.parseCenterRtnValue(joRtn, out errMsg) != 0) return -1;
                sb.Append("清算机构 " + t["setl_optins"] + "：医保平台结算 " + t["fixmedins_setl_cnt"] + " 笔，医疗费总额 " + t["medfee_sumamt"]
                    + "，基金支付 " + t["fund_pay_sumamt"] + "，个人账户支付 " + t["acct_pay"] + "，现金支付 " + t["psn_cash_pay"] + "\r\n"
                    + "对账结果：" + (JsonHelper.getDestValue(joRtn, "output.stmtinfo.stmt_rslt") == "0" ? "平" : "不平") + "（"
                    + JsonHelper.getDestValue(joRtn, "output.stmtinfo.stmt_rslt_dscr") + "）\r\n\r\n");
            }
            tbResult.Text = sb.ToString();
            errMsg = "";
            return 0;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            string errMsg;
            if (check(out errMsg) != 0) MessageBox.Show(errMsg, "对账失败");
        }
    }
}
