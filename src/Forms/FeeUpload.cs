/*
 * Loads the current patient's HIS fees, converts them to insurance fee details through the code
 * mapping, and lists them with a total. On upload it passes them, with the function number and
 * batch size, to HisMainBusiness.uploadFeeToCenter. Loading runs once in the constructor, and
 * jaFee holds the converted details between load and upload. A successful upload closes the dialog
 * with OK, after which outParam holds the upload result for the caller.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DordaVik.Business;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Forms
{
    /// <summary>
    /// 医保费用上传：患者的HIS费用按对照转换为医保明细后列出，上传时按每批条数上传中心并保存到医保平台
    /// </summary>
    public class FeeUpload : Form
    {
        public DataGridView dgvFee;
        public Label lblSum;
        public Button btnOK;
        public Button btnCancel;
        /// <summary>转换后的医保费用明细</summary>
        public JArray jaFee = new JArray();
        /// <summary>上传结果（失败时为错误信息）</summary>
        public string outParam = "";
        string funNO;
        /// <summary>
        /// Batch size, forwarded to uploadFeeToCenter and shown in the summary line.
        /// </summary>
        int singleCount;

        public FeeUpload(string funNO, int singleCount)
        {
            this.funNO = funNO;
            this.singleCount = singleCount;
            this.Text = "医保费用上传（" + funNO + "）";
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(900, 520);

            this.Controls.Add(new Label { Text = "患者：" + Global.pat.name + "    就诊ID：" + Global.pat.adm_Dr + "    医保就诊ID：" + Global.pat.mdtrtID, Location = new Point(12, 10), Size = new Size(876, 20) });
            dgvFee = FormData.NewGrid(this, new Point(12, 34), new Size(876, 430));
            lblSum = new Label { Location = new Point(12, 478), Size = new Size(600, 30), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            this.Controls.Add(lblSum);
            btnOK = new Button { Text = "上传", Location = new Point(732, 480), Size = new Size(75, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "取消", Location = new Point(813, 480), Size = new Size(75, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            loadFee();
        }

        /// <summary>
        /// 取HIS费用并按医保对照转换
        /// </summary>
        void loadFee()
        {
            string errMsg;
            // errMsg doubles as the data carrier. On success getHisFee leaves JSON in it, which is
            // parsed and handed to the conversion, whose output again lands in errMsg. The ||
            // short-circuits, so the conversion runs only after the HIS fetch succeeded. Any
            // failure leaves jaFee empty and shows the message in red.
            if (new HisIrisServices().getHisFee(Global.pat, out errMsg) != 0
                || new MIIrisServices().convertHisFeeWithInsuCode(JObject.Parse(errMsg), out errMsg) != 0)
            {
                lblSum.Text = errMsg;
                lblSum.ForeColor = Color.Red;
                return;
            }
            jaFee = JArray.Parse(JsonHelper.getDestValue(JObject.Parse(errMsg), "data"));
            dgvFee.DataSource = FormData.ToTable(jaFee);
            decimal sum = 0, amt;
            // Amounts are parsed with the invariant culture, and any that fail to parse are
            // skipped rather than stopping the total. For example, "12.5", "3" and "" give 15.50.
            foreach (JObject f in jaFee)
                if (decimal.TryParse(JsonHelper.getDestValue(f, "det_item_fee_sumamt"), NumberStyles.Any, CultureInfo.InvariantCulture, out amt)) sum += amt;
            lblSum.Text = "共 " + jaFee.Count + " 条明细，金额合计 " + sum.ToString("0.00") + " 元，每批上传 " + singleCount + " 条（无效明细不上传）";
        }

        /// <summary>
        /// 上传费用，成功则以OK关闭
        /// </summary>
        public int upload()
        {
            if (jaFee.Count == 0)
            {
                // lblSum holds either the load error or the zero-item summary at this point, so
                // the message tells the caller why nothing was sent.
                outParam = "没有可上传的医保费用明细！" + lblSum.Text;
                return -1;
            }
            return new HisMainBusiness().uploadFeeToCenter(funNO, singleCount, jaFee, out outParam);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            if (upload() != 0)
            {
                MessageBox.Show(outParam, "费用上传失败");
                return;
            }
            // Setting DialogResult on a modal form closes it; after a failure the form stays open
            // for another try.
            DialogResult = DialogResult.OK;
        }
    }
}
