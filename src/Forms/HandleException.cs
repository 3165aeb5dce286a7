/*
 * Lists, for one business date, the registrations and settlements whose state differs between the
 * center and the insurance platform, and reverses the selected one. reverse first loads the row's
 * identifiers into the shared Global.pat. It then cancels at the center if CenterValid is "1" and
 * at the platform if PlatformValid is "1", in that order. The list is reloaded after a successful
 * reversal, and the constructor runs query once for the picker's initial date.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DordaVik.Business;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Forms
{
    /// <summary>
    /// 异常处理：某日在中心与医保平台未一致完成的登记、结算（按平台的中心交易日志与平台记录比对），选中一条在中心和平台上冲正
    /// </summary>
    public class HandleException : Form
    {
        public DateTimePicker dtpDate;
        public DataGridView dgvException;
        public Label lblInfo;
        public Button btnQuery;
        public Button btnOK;
        public Button btnCancel;
        MIIrisServices mIS = new MIIrisServices();
        CenterBusiness cBus = new CenterBusiness();

        public HandleException()
        {
            this.Text = "异常处理";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(1000, 540);

            this.Controls.Add(new Label { Text = "业务日期", Location = new Point(12, 15), Size = new Size(60, 20) });
            dtpDate = new DateTimePicker { Location = new Point(76, 12), Size = new Size(140, 24), Format = DateTimePickerFormat.Short };
            this.Controls.Add(dtpDate);
            btnQuery = new Button { Text = "查询", Location = new Point(228, 10), Size = new Size(75, 28) };
            btnQuery.Click += (s, e) => query();
            this.Controls.Add(btnQuery);
            dgvException = FormData.NewGrid(this, new Point(12, 46), new Size(976, 440));
            lblInfo = new Label { Location = new Point(12, 496), Size = new Size(780, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            this.Controls.Add(lblInfo);
            btnOK = new Button { Text = "冲正", Location = new Point(832, 500), Size = new Size(75, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "关闭", Location = new Point(913, 500), Size = new Size(75, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            query();
        }

        /// <summary>
        /// 查询所选日期未一致完成的业务
        /// </summary>
        public void query()
        {
            string outParam;
            if (mIS.queryUnfinished(dtpDate.Value.ToString("yyyy-MM-dd"), out outParam) != 0)
            {
                lblInfo.Text = outParam;
                return;
            }
            // FormData.ToTable turns the data array into a table of text, so reverse reads every
            // field as a string.
            dgvException.DataSource = FormData.ToTable((JArray)JObject.Parse(outParam)["data"]);
            lblInfo.Text = "共 " + dgvException.Rows.Count + " 条未一致完成的业务";
        }

        /// <summary>
        /// 冲正选中的业务：中心仍有效的在中心撤销，平台仍有效的在平台撤销
        /// </summary>
        public int reverse(out string errMsg)
        {
            DataRow row = FormData.Chosen(dgvException);
            if (row == null)
            {
                errMsg = "请先选中要冲正的业务！";
                return -1;
            }
            // Global.pat is overwritten before any cancel call and is not restored if a later step
            // fails. Adm_Dr must be an integer string, or int.Parse throws.
            Global.pat.adm_Dr = int.Parse(row["Adm_Dr"].ToString());
            Global.pat.mdtrtID = row["MdtrtID"].ToString();
            Global.pat.psn_no = row["PersonNO"].ToString();
            Global.pat.settlID = row["SettlementID"].ToString();
            Global.pat.insuplc_admdvs = row["insuplc_admdvs"].ToString();
            string cancelID = row["CancelID"].ToString();
            // An empty SettlementID marks a registration and anything else marks a settlement.
            // This choice decides which cancel call is made at both the center and the platform.
            bool settlement = row["SettlementID"].ToString() != "";
            if (row["CenterValid"].ToString() == "1")
            {
                string funNO = row["CancelInfNO"].ToString();
                // CancelInfNO supplies the transaction number used for the center reversal.
                int rtn = settlement ? cBus.cancleSettlement(funNO, out errMsg) : cBus.cancleRegister(funNO, out errMsg);
                if (rtn != 0)
                {
                    errMsg = "中心冲正失败：" + errMsg;
                    return -1;
                }
                // On success errMsg carries the center's JSON reply. For a settlement, the setl_id
                // it returns replaces the row's CancelID for the platform step; for a
                // registration, cancelID is cleared. When the center step is skipped, the row's
                // CancelID is used as is.
                cancelID = settlement ? JsonHelper.getDestValue(JObject.Parse(errMsg), "output.setlinfo.setl_id") : "";
            }
            if (row["PlatformValid"].ToString() == "1")
            {
                // For a registration, AdmType must be an integer string.
                int rtn = settlement ? mIS.cancleSettlement(cancelID, out errMsg) : mIS.cancleRegister(int.Parse(row["AdmType"].ToString()), out errMsg);
                if (rtn != 0)
                {
                    errMsg = "医保平台冲正失败：" + errMsg;
                    return -1;
                }
            }
            errMsg = "冲正成功：" + row["Business"] + " " + row["PatName"];
            return 0;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            string errMsg;
            int rtn = reverse(out errMsg);
            // The list is reloaded only on success, so the reversed row drops out; the message is
            // shown in both cases.
            if (rtn == 0) query();
            MessageBox.Show(errMsg, rtn == 0 ? "提示" : "冲正失败");
        }
    }
}
