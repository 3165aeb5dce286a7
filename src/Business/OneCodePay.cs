/*
 * Obtains a payment certificate for the cash share of a settlement through a remote pay service,
 * in a fixed order of steps. GetCertAndSendToHis first checks the patient's token and enabled flag
 * in global state. It then calls QuerySignedPayStatus and, only when the status flag is "1",
 * GetPayCert. Each service call builds a request from Global patient, institution, operator and
 * device data, sends it through one InvokeHelper and decrypts the encrypted reply with the
 * business key. The plaintext JSON comes back through the out parameter. The request and response
 * classes describe those payloads with column, length and display attributes.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data.Linq.Mapping;
using DordaVik.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DordaVik.Variables;
using DordaVik.Common.SMLib;
using System.Windows.Forms;


namespace DordaVik.Business
{
    /// <summary>
    /// OneCodePay业务逻辑层
    /// </summary>
    public class OneCodePay
    {
        public string url;
        /// <summary>
        /// One invoker is shared by both service calls made by this instance.
        /// </summary>
        InvokeHelper invoker = new InvokeHelper();
        public OneCodePay()
        {
        }

        /// <summary>
        /// Returns 0 with msg holding the compact success JSON, or -1 with msg holding a reason.
        /// msg is reused along the way to carry each step's decrypted reply, so it is only
        /// meaningful after the method returns.
        /// </summary>
        public int GetCertAndSendToHis(decimal cashPay, out string msg)
        {
            msg = "";

            //唯一码支付只支持电子凭证或活体人脸唯一码
            if (string.IsNullOrEmpty(Global.pat.ecToken))
            {
                msg = "一码付介质必须是电子凭证或人脸支付，其他介质暂不支持！";
                return -1;
            }

            if (!Global.pat.isOneCodePayEnabled)
            {
                msg = "未在界面勾选启用一码付！";
                return -1;
            }

            if (QuerySignedPayStatus(out msg) != 0)
            {
                return -1;
            }

            // After a successful query, msg holds the decrypted plaintext. Parse throws if that is
            // not a JSON object, and nothing here catches it, so the exception reaches the caller.
            JObject response = JObject.Parse(msg);
            string stasFlag = JsonHelper.getDestValue(response, "stasFlag");
            string abnRea = JsonHelper.getDestValue(response, "abnRea");
            // Only "1" lets payment continue. "0" and "2" return with the service's reason
            // appended. Any other value, including a missing flag, is rejected.
            switch (stasFlag)
            {
                case "0":
                    msg = "未签约不可用！" + abnRea;
                    return -1;
                case "1":
                    break;
                case "2":
                    msg = "已签约不可用" + abnRea;
                    return -1;
                default:
                    msg = "返回stasFlag值不正确！";
                    return -1;
            }

            if (GetPayCert(cashPay, out msg) != 0)
            {
                return -1;
            }

            // msg now holds GetPayCert's decrypted plaintext, whose payCert and payChnlName feed
            // the success result.
            response = JObject.Parse(msg);
            string payCert = JsonHelper.getDestValue(response, "payCert");
            string payChannel = JsonHelper.getDestValue(response, "payChnlName");
            msg = BuildOneCodePaySuccessResult(payChannel, payCert);

            Global.writeLog($"BuildOneCodePaySuccessResult:{msg}");
            
            return 0;
        }

        /// <summary>
        /// Blank inputs only raise a blocking message box. The result is still built, with whatever
        /// values were passed.
        /// </summary>
        private string BuildOneCodePaySuccessResult(string payChannel, string authCode)
        {
            if (string.IsNullOrWhiteSpace(payChannel))
                MessageBox.Show("支付渠道不能为空payChannel");
            if (string.IsNullOrWhiteSpace(authCode))
                MessageBox.Show("授权码不能为空authCode");

            // Only the two channel names tested below map to a code. Any other name leaves
            // paywCode empty.
            string channelCode = "";
            if (payChannel == "支付宝")
            {
                channelCode = "ALIPAY";
            }
            if (payChannel == "微信")
            {
                channelCode = "WECHAT";
            }

            JObject payInfo = new JObject
            {
                ["paywCode"] = channelCode,
                ["authcode"] = authCode
            };

            // Formatting.None gives a single-line JSON string for the caller.
            JObject result = JsonHelper.setIrisReturnValue(0, "结算成功", new JObject { ["payInfo"] = payInfo });
            return result.ToString(Formatting.None);
        }

        //电子凭证医保支持签约查询
        public int QuerySignedPayStatus(out string msg)
        {
            // Every field comes from global session state, so the patient, institution, user and
            // device must be populated before this call.
            QuerySignedPayStatusRequest request = new QuerySignedPayStatusRequest()
            {
                token = Global.pat.ecToken,
                orgCodg = Global.inf.hospitalNO,
                orgName = Global.inf.hospitalName,
                opterId = Global.user.ID,
                opterName = Global.user.name,
                devId = Global.curEvt.mac,
                devIP = Global.curEvt.ip,
            };
            // Null properties are left out of the JSON instead of being sent as null.
            string checkRequestJson = JsonConvert.SerializeObject(request, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            JObject checkResponse = invoker.invokeOneCodePayService("QuerySignedPayStatus", checkRequestJson);
            // A non-zero result means the service reported failure. msg then holds the text set by
            // parseOneCodePayRtnValue, and no decryption is attempted.
            if (JsonHelper.parseOneCodePayRtnValue(checkResponse, out msg) != 0)
            {
                return -1;
            }

            // The payload sits encrypted under data.encData and is decrypted with the configured
            // business system key. The plaintext is logged alongside the request.
            msg = OneCodePayEncryptUtil.decrypt(JsonHelper.getDestValue(checkResponse, "data.encData"), Global.inf.oneCodePay.businessSystemKey);
            Global.writeLog("QuerySignedPayStatus(明文)", checkRequestJson, msg);
            return 0;
        }

        public int GetPayCert(decimal cashPay, out string msg)
        {
            GetPayCertRequest request = new GetPayCertRequest() {
                token = Global.pat.ecToken,
                ownPaySetlAmt = cashPay.ToString("0.00"),
                orgCodg = Global.inf.hospitalNO,
                orgName = Global.inf.hospitalName,
                opterId = Global.user.ID,
                opterName = Global.user.name,
                devId = Global.curEvt.mac,
                devIP = Global.curEvt.ip,
                fixmedinsTrnsSn = Global.pat.recordID,
            };
            string checkRequestJson = JsonConvert.SerializeObject(request, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            JObject checkResponse = invoker.invokeOneCodePayService("GetPayCert", checkRequestJson);
            if (JsonHelper.parseOneCodePayRtnValue(checkResponse, out msg) != 0)
            {
                return -1;
            }

            msg = OneCodePayEncryptUtil.decrypt(JsonHelper.getDestValue(checkResponse, "data.encData"), Global.inf.oneCodePay.businessSystemKey);
            Global.writeLog("GetPayCert(明文)", checkRequestJson, msg);
            return 0;
        }
    }

    /// <summary>
    /// Request body for the signing-status query. Nothing in this file validates the length
    /// attributes before sending.
    /// </summary>
    public class QuerySignedPayStatusRequest : Entity.EntityBase
    {
        [Column(Name = "token", DbType = "VARCHAR2(40)", CanBeNull = false)]
        [StringLength(40)]
        [DisplayName("电子凭证令牌")]
        public string token { get; set; }

        [Column(Name = "orgCodg", DbType = "VARCHAR2(40)", CanBeNull = false)]
        [StringLength(40)]
        [DisplayName("定点医药机构代码")]
        public string orgCodg { get; set; }

        [Column(Name = "orgName", DbType = "VARCHAR2(40)", CanBeNull = false)]
        [StringLength(40)]
        [DisplayName("定点医药机构名称")]
        public string orgName { get; set; }

        [Column(Name = "opterId", DbType = "VARCHAR2(40)", CanBeNull = false)]
        [StringLength(40)]
        [DisplayName("经办人员编号")]
        public string opterId { get; set; }

        [Column(Name = "opterName", DbType = "VARCHAR2(40)", CanBeNull = false)]
        [StringLength(40)]
        [DisplayName("经办人员姓名")]
        public string opterName { get; set; }

        [Column(Name = "devId", DbType = "VARCHAR2(40)", CanBeNull = false)]
        [StringLength(40)]
        [DisplayName("设备唯一标识")]
        public string devId { get; set; }

        [Column(Name = "devIP", DbType = "VARCHAR2(40)", CanBeNull = false)]
        [StringLength(40)]
        [DisplayName("设备网络IP")]
        public string devIP { get; set; }
    }

    /// <summary>
    /// Describes the plaintext reply of the status query. GetCertAndSendToHis reads stasFlag and
    /// abnRea from it by key through a JObject.
    /// </summary>
    public class QuerySignedPayStatusResponse : Entity.EntityBase
    {
        [Column(Name = "stasFlag", DbType = "VARCHAR2(3)", CanBeNull = false)]
        [StringLength(3)]
        [DisplayName("状态标识")]
        public string stasFlag { get; set; }

        [Column(Name = "abnRea", DbType = "VARCHAR2(200)", CanBeNull = true)]
        [StringLength(200)]
        [DisplayName("不可用原因")]
        public string abnRea { get; set; }

        [Column(Name = "payChnlUserName", DbType = "VARCHAR2(40)", CanBeNull = true)]
        [StringLength(40)]
        [DisplayName("支付渠道用户账号名")]
        public string payChnlUserName { get; set; }

        [Column(Name = "payChnlName", DbType = "VARCHAR2(40)", CanBeNull = true)]
        [StringLength(40)]
        [DisplayName("支付渠道名称")]
        public string payChnlName { get; set; }
    }

    /// <summary>
    /// Request body for the certificate call. Compared with the status query it adds the cash
    /// amount and the transaction serial number.
    /// </summary>
    public class GetPayCertRequest : Entity.EntityBase
    {
        [Column(Name = "token", DbType = "VARCHAR2(40)", CanBeNull = false)]
        [StringLength(40)]
        [DisplayName("电子凭证令牌")]
        public string token { get; set; }

        [Column(Name = "ownPaySetlAmt", DbType = "VARCHAR2(20)", CanBeNull = false)]
        [StringLength(20)]
        [DisplayName("现金支付金额")]
        public string ownPaySetlAmt { get; set; }

        [Column(Name = "orgCodg", DbType = "VARCHAR2(40)", CanBeNull = false)]
        [StringLength(40)]
        [DisplayName("定点医药机构代码")]
        public string orgCodg { get; set; }

        [Column(Name = "orgName", DbType = "VARCHAR2(200)", CanBeNull = false)]
        [StringLength(200)]
        [DisplayName("定点医药机构名称")]
        public string orgName { get; set; }

        [Column(Name = "opterId", DbType = "VARCHAR2(40)", CanBeNull = false)]
        [StringLength(40)]
        [DisplayName("经办人员编号")]
        public string opterId { get; set; }

        [Column(Name = "opterName", DbType = "VARCHAR2(40)", CanBeNull = false)]
        [StringLength(40)]
        [DisplayName("经办人员姓名")]
        public string opterName { get; set; }

        [Column(Name = "devid", DbType = "VARCHAR2(40)", CanBeNull = false)]
        [StringLength(40)]
        [DisplayName("设备唯一标识")]
        public string devId { get; set; }

        [Column(Name = "devIP", DbType = "VARCHAR2(40)", CanBeNull = false)]
        [StringLength(40)]
        [DisplayName("设备网络IP")]
        public string devIP { get; set; }

        [Column(Name = "fixmedinsTrnsSn", DbType = "VARCHAR2(200)", CanBeNull = false)]
        [StringLength(200)]
        [DisplayName("定点医药机构交易流水号")]
        public string fixmedinsTrnsSn { get; set; }
    }

    /// <summary>
    /// Describes the plaintext certificate reply. GetCertAndSendToHis reads payCert and payChnlName
    /// from it by key.
    /// </summary>
    public class GetPayCertResponse : Entity.EntityBase
    {
        [Column(Name = "payCert", DbType = "VARCHAR2(2000)", CanBeNull = false)]
        [StringLength(2000)]
        [DisplayName("付款凭据")]
        public string payCert { get; set; }

        [Column(Name = "payChnlUserName", DbType = "VARCHAR2(400)", CanBeNull = true)]
        [StringLength(400)]
        [DisplayName("支付渠道用户账号名")]
        public string payChnlUserName { get; set; }

        [Column(Name = "payChnlName", DbType = "VARCHAR2(400)", CanBeNull = true)]
        [StringLength(400)]
        [DisplayName("支付渠道名称")]
        public string payChnlName { get; set; }
    }
}
