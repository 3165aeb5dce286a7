/*
 * Shows the amounts of one converted settlement in a fixed dialog. On OK it copies four of them
 * and the one-code-pay choice into global state. The constructor parses output.setlinfo once into
 * setlinfo; the header and every amount label read from it, and amount reads it again on OK.
 * Cancel closes without touching Global.Set or Global.pat.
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
    /// 展示经平台转换的结算信息（convertSettlementWithInsuCode 的 {output:{setlinfo, setldetail}}）的金额，可勾选启用一码付；
    /// 确定后写入 Global.Set 的各项支付金额。
    /// </summary>
    public class SettlementInfo : Form
    {
        public CheckBox chkOneCodePay;
        private Button btnOK;
        private Button btnCancel;
        /// <summary>
        /// Parsed once in the constructor; btnOK_Click reads it through amount.
        /// </summary>
        private JObject setlinfo;

        /// <summary>
        /// Field/caption pairs, laid out three per row in this order.
        /// </summary>
        private static readonly string[,] items =
        {
            { "medfee_sumamt", "医疗费总额" }, { "fulamt_ownpay_amt", "全自费金额" }, { "overlmt_selfpay", "超限价自费" },
            { "preselfpay_amt", "先行自付金额" }, { "inscp_scp_amt", "符合范围金额" }, { "act_pay_dedc", "实际起付线" },
            { "hifp_pay", "统筹基金支出" }, { "pool_prop_selfpay", "统筹支付比例" }, { "cvlserv_pay", "公务员补助" },
            { "hifes_pay", "企业补充保险" }, { "hifmi_pay", "大病保险支出" }, { "hifob_pay", "大额医疗补助" },
            { "maf_pay", "医疗救助支出" }, { "oth_pay", "其他支出" }, { "hosp_part_amt", "医院负担金额" },
            { "fund_pay_sumamt", "基金支付总额" }, { "psn_part_amt", "个人负担总额" }, { "acct_pay", "个人账户支出" },
            { "acct_mulaid_pay", "账户共济支付" }, { "psn_cash_pay", "个人现金支出" }, { "balc", "账户余额" }
        };

        public SettlementInfo(JObject settlement)
        {
            Text = "医保结算信息";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(660, 330);

            // output.setlinfo must be a JSON object; JObject.Parse throws otherwise and the dialog
            // is not built.
            setlinfo = JObject.Parse(JsonHelper.getDestValue(settlement, "output.setlinfo"));
            Controls.Add(new Label
            {
                Text = "险种类型：" + JsonHelper.getDestValue(setlinfo, "insutype_name") + "    人员类别：" + JsonHelper.getDestValue(setlinfo, "psn_type_name")
                     + "    结算ID：" + JsonHelper.getDestValue(setlinfo, "setl_id"),
                Location = new Point(12, 12), Size = new Size(636, 23)
            });
            for (int i = 0; i < items.GetLength(0); i++)
            {
                // Three pairs per row, 215 pixels apart. Item 20, the last, sits at x 442, y 224,
                // so the 21 items fill seven rows ending above the checkbox at y 290.
                int x = 12 + (i % 3) * 215, y = 44 + (i / 3) * 30;
                Controls.Add(new Label { Text = items[i, 1] + "：", Location = new Point(x, y), Size = new Size(105, 23), TextAlign = ContentAlignment.MiddleRight });
                // Values are shown as returned, without number formatting.
                Controls.Add(new Label { Text = JsonHelper.getDestValue(setlinfo, items[i, 0]), Location = new Point(x + 105, y), Size = new Size(105, 23), TextAlign = ContentAlignment.MiddleLeft, BorderStyle = BorderStyle.FixedSingle });
            }

            // Starts from the current global flag, so reopening keeps the last choice.
            chkOneCodePay = new CheckBox { Text = "启用一码付", Checked = Global.pat.isOneCodePayEnabled, Location = new Point(12, 290), Size = new Size(150, 24) };
            Controls.Add(chkOneCodePay);
            btnOK = new Button { Text = "确定", Location = new Point(492, 290), Size = new Size(75, 26) };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "取消", Location = new Point(573, 290), Size = new Size(75, 26), DialogResult = DialogResult.Cancel };
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        private decimal amount(string name)
        {
            decimal d;
            // A missing or non-numeric value fails TryParse, which leaves d at 0.
            decimal.TryParse(JsonHelper.getDestValue(setlinfo, name), out d);
            return d;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Only these four amounts are copied out; the others are display-only.
            Global.Set.ybAmt = amount("fund_pay_sumamt");
            Global.Set.psnAcctAmt = amount("acct_pay");
            Global.Set.psnCashAmt = amount("psn_cash_pay");
            Global.Set.hospAmt = amount("hosp_part_amt");
            Global.pat.isOneCodePayEnabled = chkOneCodePay.Checked;
            DialogResult = DialogResult.OK;
        }
    }
}
