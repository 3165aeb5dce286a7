/*
 * Lists the insurance platform's electronic settlement certificates for a date range and, for the
 * selected one, asks the center for its current status through transaction 4906. The constructor
 * builds the controls and then runs query once, so the list is filled on opening using the
 * pickers' initial dates. The grid is bound to a typed list of EcSettlCertResultItem rather than a
 * DataTable, and queryStatus reads the selection back through DataBoundItem. Errors go to the
 * status box or a message box, and the form stays open until it is closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DordaVik.Business;
using DordaVik.Entity.BaseLine.ElectronicSettlementCertificate;
using DordaVik.Forms.Setters.ElectronicSettlementCertificates;
using DordaVik.Helper;
using DordaVik.Result.ElectronicSettlementCertificates;
using DordaVik.Variables;

namespace DordaVik.Forms.ElectronicSettlementCertificates
{
    /// <summary>
    /// 电子结算凭证：医保平台某时段的电子结算凭证列表，查询选中凭证在中心的状态
    /// </summary>
    public class EcSettlCertMainForm : Form
    {
        public DateTimePicker dtpBegin;
        public DateTimePicker dtpEnd;
        public DataGridView dgvEcSettlCert;
        public TextBox tbStatus;
        public Button btnQuery;
        public Button btnOK;
        public Button btnCancel;
        /// <summary>
        /// One service object is shared by every query call on this form instance.
        /// </summary>
        MIIrisServices mIS = new MIIrisServices();

        public EcSettlCertMainForm()
        {
            this.Text = "电子结算凭证";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(1000, 560);

            this.Controls.Add(new Label { Text = "开始日期", Location = new Point(12, 15), Size = new Size(60, 20) });
            dtpBegin = new DateTimePicker { Location = new Point(76, 12), Size = new Size(140, 24), Format = DateTimePickerFormat.Short };
            this.Controls.Add(dtpBegin);
            this.Controls.Add(new Label { Text = "结束日期", Location = new Point(232, 15), Size = new Size(60, 20) });
            dtpEnd = new DateTimePicker { Location = new Point(296, 12), Size = new Size(140, 24), Format = DateTimePickerFormat.Short };
            this.Controls.Add(dtpEnd);
            btnQuery = new Button { Text = "查询", Location = new Point(452, 10), Size = new Size(75, 28) };
            btnQuery.Click += (s, e) => query();
            this.Controls.Add(btnQuery);
            dgvEcSettlCert = FormData.NewGrid(this, new Point(12, 46), new Size(976, 380));
            // GridViewSetter defines the grid's columns before any data is bound.
            new GridViewSetter().setDgvEcSettlCertList(dgvEcSettlCert);
            tbStatus = new TextBox { Location = new Point(12, 434), Size = new Size(976, 78), Multiline = true, ReadOnly = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            this.Controls.Add(tbStatus);
            // This button has no DialogResult. Pressing it, or pressing Enter since it is the
            // AcceptButton, runs the status query and keeps the form open.
            btnOK = new Button { Text = "查询状态", Location = new Point(822, 522), Size = new Size(85, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "关闭", Location = new Point(913, 522), Size = new Size(75, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            query();
        }

        /// <summary>
        /// 医保平台的电子结算凭证
        /// </summary>
        public void query()
        {
            // Dates are sent to the platform as yyyy-MM-dd, with the time of day dropped. On a
            // nonzero return, outParam holds the error text and the grid keeps its previous rows.
            // On success, outParam is JSON whose data array is bound to the grid.
            string outParam;
            if (mIS.queryEcSettlCert(dtpBegin.Value.ToString("yyyy-MM-dd"), dtpEnd.Value.ToString("yyyy-MM-dd"), out outParam) != 0)
            {
                tbStatus.Text = outParam;
                return;
            }
            dgvEcSettlCert.DataSource = JObject.Parse(outParam)["data"].ToObject<List<EcSettlCertResultItem>>();
        }

        /// <summary>
        /// 选中凭证在中心的状态
        /// </summary>
        internal int queryStatus(out QueryEcSettlCertStatusOut status, out string errMsg)
        {
            status = null;
            // This works only while the grid is bound to EcSettlCertResultItem objects. With no
            // selection, or with another row type, item is null and the method returns -1 before
            // any center call.
            EcSettlCertResultItem item = dgvEcSettlCert.SelectedRows.Count == 0 ? null : dgvEcSettlCert.SelectedRows[0].DataBoundItem as EcSettlCertResultItem;
            if (item == null)
            {
                errMsg = "请先选中一张电子结算凭证！";
                return -1;
            }
            QueryEcSettlCertStatusIn inPar = new QueryEcSettlCertStatusIn
            {
                FixmedinsCode = Global.inf.hospitalNO,
                FixmedinsName = Global.inf.hospitalName,
                ElecSetlCertCode = Global.inf.hospitalNO,
                ElecSetlCertNo = item.InvNo,
                ElecSetlCertChkcode = "",
                ElecSetlCertType = item.AdmDesc
            };
            JObject joInput = new JObject();
            joInput.Add("data", inPar.ConvertToDBJson());
            // The input is wrapped as a data object and JsonHelper.setCenterInpar adds the 4906
            // envelope. parseCenterRtnValue decides success and fills errMsg, so status stays null
            // on every failure path.
            JObject joRtn = new InvokeHelper().invokeCenterService("4906", JsonHelper.setCenterInpar("4906", joInput));
            if (JsonHelper.parseCenterRtnValue(joRtn, out errMsg) != 0) return -1;
            status = joRtn.SelectToken("output.data").ToObject<QueryEcSettlCertStatusOut>();
            return 0;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            QueryEcSettlCertStatusOut s;
            string errMsg;
            if (queryStatus(out s, out errMsg) != 0)
            {
                MessageBox.Show(errMsg, "查询状态失败");
                return;
            }
            // A flag equal to "1" reads as reversed or reimbursed; any other value, including
            // null, is shown as not reversed or not reimbursed.
            tbStatus.Text = "凭证代码：" + s.ElecSetlCertCode + "    凭证号码：" + s.ElecSetlCertNo + "    校验码：" + s.ElecSetlCertChkcode + "    凭证类型：" + s.ElecSetlCertType + "\r\n"
                + "凭证结算类型：" + s.CertSetlType + "    冲红标志：" + (s.RhredFlag == "1" ? "已冲红" : "未冲红") + "    报销标志：" + (s.ReimFlag == "1" ? "已报销" : "未报销");
        }
    }
}
