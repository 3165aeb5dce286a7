/*
 * Sends one electronic-prescription transaction to the prescription center and shows what comes
 * back. The user picks a transaction and edits the request JSON. send parses it, adds the hospital
 * code when the key is missing, wraps it with setCenterInparPresCirNew and calls
 * invokeCenterServicePresCir. The raw response goes to the result box, followed by the decrypted
 * encData when present. The form stays open after each send, so joResult holds the latest
 * response.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Utilities.Encoders;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Forms
{
    /// <summary>
    /// 处方流转：选择电子处方交易（7101…7109、7112），录入其业务JSON（未填机构编号时补本院 fixmedinsCode），加密签名后发送到电子处方中心，显示返回结果及解密的业务数据
    /// </summary>
    public class PrescriptionCirculation : Form
    {
        public ComboBox cbxFunNO;
        public TextBox tbInput;
        public TextBox tbResult;
        public Button btnOK;
        public Button btnCancel;
        /// <summary>最近一次中心返回值</summary>
        public JObject joResult = new JObject();
        /// <summary>
        /// One invoker is kept for the form's lifetime and reused by every send.
        /// </summary>
        InvokeHelper invoker = new InvokeHelper();

        public PrescriptionCirculation(string data)
        {
            this.Text = "处方流转";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 560);

            this.Controls.Add(new Label { Text = "交易", Location = new Point(12, 15), Size = new Size(40, 20) });
            cbxFunNO = new ComboBox { Location = new Point(56, 12), Size = new Size(300, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            cbxFunNO.Items.AddRange(new object[] { "7101 电子处方上传预核验", "7102 电子处方医保电子签名", "7103 电子处方上传", "7104 电子处方撤销",
                "7105 电子处方信息查询", "7106 电子处方审核结果查询", "7107 电子处方取药结果查询", "7108 电子处方审方信息回写",
                "7109 电子处方结算信息回写", "7112 电子处方流转药品查询" });
            // Preselects the first transaction, so cbxFunNO.Text starts with a code prefix that
            // send can cut off.
            cbxFunNO.SelectedIndex = 0;
            this.Controls.Add(cbxFunNO);
            this.Controls.Add(new Label { Text = "业务数据（JSON）", Location = new Point(12, 46), Size = new Size(300, 20) });
            // An empty argument starts the editor with an empty JSON object.
            tbInput = new TextBox { Location = new Point(12, 68), Size = new Size(736, 200), Multiline = true, ScrollBars = ScrollBars.Vertical, Text = data == "" ? "{}" : data };
            this.Controls.Add(tbInput);
            this.Controls.Add(new Label { Text = "返回结果", Location = new Point(12, 278), Size = new Size(300, 20) });
            tbResult = new TextBox { Location = new Point(12, 300), Size = new Size(736, 210), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            this.Controls.Add(tbResult);
            btnOK = new Button { Text = "发送", Location = new Point(592, 522), Size = new Size(75, 28) };
            btnOK.Click += btnOK_Click;
            btnCancel = new Button { Text = "关闭", Location = new Point(673, 522), Size = new Size(75, 28), DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// 发送所选交易，返回值写入结果框
        /// </summary>
        public int send(out string errMsg)
        {
            JObject data;
            try
            {
                // Invalid JSON stops here with -1 before anything is sent.
                data = JObject.Parse(tbInput.Text);
            }
            catch (Exception ex)
            {
                errMsg = "业务数据不是有效的JSON：" + ex.Message;
                return -1;
            }
            // Fills the hospital code only when the key is absent; a value the user typed, even an
            // empty one, is sent as is.
            if (data["fixmedinsCode"] == null) data["fixmedinsCode"] = Global.inf.hospitalNO;
            // The first four characters of the item are the code, e.g. "7103 电子处方上传" gives 7103.
            string funNO = cbxFunNO.Text.Substring(0, 4);
            joResult = invoker.invokeCenterServicePresCir(funNO, JsonHelper.setCenterInparPresCirNew(data));
            tbResult.Text = joResult.ToString();
            string encData = JsonHelper.getDestValue(joResult, "encData");
            // An empty encData adds nothing below the raw response.
            if (encData != "") tbResult.AppendText("\r\n业务数据：\r\n" + decrypt(encData));
            // errMsg comes from the center's return check, and any nonzero result is reduced to
            // -1.
            return JsonHelper.parseCenterRtnValuePresCir(joResult, out errMsg) == 0 ? 0 : -1;
        }

        /// <summary>
        /// 中心返回的业务数据（SM4，密钥为 SM3(appId+secretKey) 的前16字节）
        /// </summary>
        static string decrypt(string encData)
        {
            try
            {
                // Key derivation: the UTF-8 bytes of appid followed by secretKey are hashed with
                // SM3 into 32 bytes, and the first 16 form the SM4 key. encData is hex text,
                // decoded before decryption.
                byte[] seed = Encoding.UTF8.GetBytes(Global.inf.PresCir.appid + Global.inf.PresCir.secretKey), sm3 = new byte[32];
                SM3Digest digest = new SM3Digest();
                digest.BlockUpdate(seed, 0, seed.Length);
                digest.DoFinal(sm3, 0);
                string plain = Encoding.UTF8.GetString(SM2Crypto.Lib.EasyGmUtils.sm4Decrypt(sm3.Take(16).ToArray(), Hex.Decode(encData)));
                // Reparsing and printing reformats the plaintext as indented JSON; plaintext that
                // is not JSON lands in the catch.
                return JToken.Parse(plain).ToString();
            }
            catch (Exception ex)
            {
                // Errors come back as text instead of exceptions, so send still shows the raw
                // response.
                return "解密失败：" + ex.Message;
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            string errMsg;
            // The dialog is not closed here, even on success, so further transactions can be sent.
            if (send(out errMsg) != 0) MessageBox.Show(errMsg, "处方流转失败");
        }
    }
}
