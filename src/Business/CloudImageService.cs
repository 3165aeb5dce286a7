/*
 * Sends healthcare records, reports, appointments and image queries to two remote JSON-over-HTTP
 * services and turns their replies into a uniform result object. Each public wrapper passes a
 * fixed transaction code to Execute. Execute looks the code up in ApiUrlMapping to choose the base
 * address and path. It then builds an envelope with BuildRequest, posts it with SendRequest and
 * normalises the reply with ParseResponse. The envelope takes its institution code, key and base
 * addresses from instance properties, so the setters must run before the first transaction. Errors
 * at every stage come back as an exception JObject rather than as a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Business
{
    public class CloudImageService
    {
        /// <summary>
        /// Maps each transaction code to its target service ("collect" or "medpre") and the path
        /// appended to that service's base address. All 18 collect codes share one path, so that
        /// server must tell them apart by the infno field in the body. Each medpre code has its own
        /// path. A code missing here is rejected by Execute before any request is built.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, string>> ApiUrlMapping = new Dictionary<string, Tuple<string, string>>
        {
            // 数据采集系统 - 患者基本信息 (collect)
            { "11101", Tuple.Create("collect", "/collect/elecmedrcd") }, // 患者基本信息上传
            { "11102", Tuple.Create("collect", "/collect/elecmedrcd") }, // 患者费用明细信息上传
            { "11103", Tuple.Create("collect", "/collect/elecmedrcd") }, // 患者费用结算信息上传
            { "11104", Tuple.Create("collect", "/collect/elecmedrcd") }, // 住院病案首页上传
            { "11105", Tuple.Create("collect", "/collect/elecmedrcd") }, // 住院病历记录上传
            { "11106", Tuple.Create("collect", "/collect/elecmedrcd") }, // 门急诊诊疗记录上传
            { "11107", Tuple.Create("collect", "/collect/elecmedrcd") }, // 急诊留观手术及抢救信息上传
            { "11108", Tuple.Create("collect", "/collect/elecmedrcd") }, // 医嘱明细记录上传
            { "11109", Tuple.Create("collect", "/collect/elecmedrcd") }, // 输血信息上传
            { "11110", Tuple.Create("collect", "/collect/elecmedrcd") }, // 护理操作生命体征测量记录上传
            { "11201", Tuple.Create("collect", "/collect/elecmedrcd") }, // 患者基本信息删除
            { "11202", Tuple.Create("collect", "/collect/elecmedrcd") }, // 就诊业务数据删除
            // 数据采集系统 - 机构登记信息 (collect)
            { "11301", Tuple.Create("collect", "/collect/elecmedrcd") }, // 新生儿信息上传登记
            { "11302", Tuple.Create("collect", "/collect/elecmedrcd") }, // 死亡证明信息登记
            { "11401", Tuple.Create("collect", "/collect/elecmedrcd") }, // 透析记录上传登记
            { "11402", Tuple.Create("collect", "/collect/elecmedrcd") }, // 新冠疫苗接种信息上传登记
            { "11501", Tuple.Create("collect", "/collect/elecmedrcd") }, // 慢性病高危人群筛查走访服务记录上传登记
            { "11502", Tuple.Create("collect", "/collect/elecmedrcd") }, // 健康体检登记
            // 医疗机构前置 - 检验检查 (medpre)
            { "12101", Tuple.Create("medpre", "/api/uploadInspection") }, // 临床检验报告上传
            { "12102", Tuple.Create("medpre", "/api/uploadStudy") }, // 临床检查报告上传
            { "12103", Tuple.Create("medpre", "/api/uploadPath") }, // 病理检查报告上传
            { "12104", Tuple.Create("medpre", "/api/uploadBacterial") }, // 细菌培养报告上传
            { "12105", Tuple.Create("medpre", "/api/deleteReport") }, // 检验检查报告删除
            // 医疗机构前置 - 结算信息 (medpre)
            { "12201", Tuple.Create("medpre", "/api/uploadSettle") }, // 检查报告结算信息上传
            { "12202", Tuple.Create("medpre", "/api/deleteSettle") }, // 检查报告结算信息删除
            // 医疗机构前置 - 预约信息 (medpre)
            { "12301", Tuple.Create("medpre", "/api/uploadAppoin") }, // 预约挂号信息上传
            { "12302", Tuple.Create("medpre", "/api/deleteAppoin") }, // 预约挂号信息删除
            // 医疗机构前置 - 影像调阅 (medpre)
            { "12401", Tuple.Create("medpre", "/api/queryImageIndex") }, // 影像索引查询
            { "12402", Tuple.Create("medpre", "/api/viewImage") }, // 影像浏览
        };

        /// <summary>
        /// Holds the same 29 codes as ApiUrlMapping, used only for log text and error results. A
        /// code added to one table and not the other either gets rejected or is logged with the
        /// fallback name from GetInfNoName.
        /// </summary>
        private static readonly Dictionary<string, string> InfNoNameMapping = new Dictionary<string, string>
        {
            { "11101", "患者基本信息上传" }, { "11102", "患者费用明细信息上传" }, { "11103", "患者费用结算信息上传" },
            { "11104", "住院病案首页上传" }, { "11105", "住院病历记录上传" },
            { "11106", "门急诊诊疗记录上传" }, { "11107", "急诊留观手术及抢救信息上传" },
            { "11108", "医嘱明细记录上传" }, { "11109", "输血信息上传" }, { "11110", "护理操作生命体征测量记录上传" },
            { "11201", "患者基本信息删除" }, { "11202", "就诊业务数据删除" },
            { "11301", "新生儿信息上传登记" }, { "11302", "死亡证明信息登记" }, { "11401", "透析记录上传登记" },
            { "11402", "新冠疫苗接种信息上传登记" }, { "11501", "慢性病高危人群筛查走访服务记录上传登记" }, { "11502", "健康体检登记" },
            { "12101", "临床检验报告上传" }, { "12102", "临床检查报告上传" }, { "12103", "病理检查报告上传" },
            { "12104", "细菌培养报告上传" }, { "12105", "检验检查报告删除" },
            { "12201", "检查报告结算信息上传" }, { "12202", "检查报告结算信息删除" },
            { "12301", "预约挂号信息上传" }, { "12302", "预约挂号信息删除" },
            { "12401", "影像索引查询" }, { "12402", "影像浏览" }
        };

        private const string INF_VER = "V1.0";
        /// <summary>
        /// Applied as the HttpWebRequest timeout in milliseconds, i.e. 60 seconds for obtaining the
        /// request stream and the response.
        /// </summary>
        private const int TIMEOUT_MS = 60000;

        /// <summary>
        /// Base address for "collect" codes. SendRequest trims a trailing '/' again, so values
        /// assigned directly, not through the setter, also join cleanly with the mapped path.
        /// </summary>
        public string CollectServerUrl { get; set; }
        public string MedPreServerUrl { get; set; }
        public string FixmedinsCode { get; set; }
        public string ApiKey { get; set; }

        /// <summary>
        /// Runs one transaction end to end and never throws. Any exception from building, sending
        /// or parsing is caught and returned as an error JObject with code -1. The input must be a
        /// JObject holding an integer-valued "rcd_num". That field is removed from the caller's
        /// object and moved into the envelope.
        /// </summary>
        public JObject Execute(string infno, object input)
        {
            var retValue = new JObject();
            var responseStr = "";

            try
            {
                Global.writeLog($"[CloudImage] 开始执行交易: {infno} ({GetInfNoName(infno)})");

                // Unknown codes return early, before BuildRequest touches the input. The caller's
                // object therefore keeps its rcd_num in this case.
                if (!ApiUrlMapping.ContainsKey(infno))
                {
                    var errMsg = $"不支持的交易编号: {infno}，当前支持的交易编号范围: 11101~11502(数据采集), 12101~12402(医疗机构前置)";
                    Global.writeLog($"[CloudImage] {errMsg}");
                    return JsonHelper.setExceptionJson(-1, errMsg, errMsg);
                }

                var requestJson = BuildRequest(infno, input);
                // The key is masked only in the logged copy. requestJson itself still carries it
                // to SendRequest.
                Global.writeLog($"[CloudImage] 请求报文: {JsonHelper.Compress(MaskSecret(requestJson.ToString()))}");

                responseStr = SendRequest(infno, requestJson.ToString());
                Global.writeLog($"[CloudImage] 响应报文: {JsonHelper.Compress(responseStr)}");

                retValue = ParseResponse(responseStr);
                Global.writeLog($"[CloudImage] 交易 {infno} 执行完成");

                return retValue;
            }
            catch (Exception ex)
            {
                var errMsg = $"[CloudImage] 交易 {infno} 异常: {ex.Message}";
                Global.writeLog(errMsg);
                // Unlike the unsupported-code branch, the second argument here is the transaction
                // name and the exception text goes in the third.
                return JsonHelper.setExceptionJson(-1, GetInfNoName(infno), ex.Message);
            }
        }

        /// <summary>
        /// Splits rcd_num out of the input. A missing rcd_num yields a null reference exception and
        /// a non-integer yields a FormatException. A non-JObject input fails the cast. Execute
        /// catches all three. Because Remove mutates the caller's JObject, reusing the same object
        /// for a second call fails unless rcd_num is put back.
        /// </summary>
        private JObject BuildRequest(string infno, object input)
        {
            JObject inputObj = (JObject)input;
            int rcdNum = int.Parse(inputObj["rcd_num"].ToString());
            inputObj.Remove("rcd_num");

            return BuildRequest(infno, rcdNum, inputObj);
        }

        /// <summary>
        /// Builds the fixed envelope in a set order. infno, msgid, infver, inf_time, institution
        /// code, key and record count come first, then the payload under "input". Only the JObject
        /// branch is reached through Execute. The other branches let a raw string or other object
        /// be wrapped.
        /// </summary>
        private JObject BuildRequest(string infno, int rcdNum, object input)
        {
            var request = new JObject();
            request.Add("infno", infno);
            request.Add("msgid", GenerateMsgId());
            request.Add("infver", INF_VER);
            // Local clock time with a 24-hour format, e.g. "yyyy-MM-dd HH:mm:ss" gives nineteen
            // characters.
            request.Add("inf_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            request.Add("fixmedins_code", FixmedinsCode);
            request.Add("key", ApiKey);
            // rcd_num is stored as a JSON number, not the string it may have been in the input.
            request.Add("rcd_num", rcdNum);

            if (input is string)
            {
                string inputStr = input as string;
                // A non-empty string beginning with '{' or '[' is parsed as an object. Any other
                // string, including empty, is sent as a plain string value.
                if (!string.IsNullOrEmpty(inputStr) && (inputStr.StartsWith("{") || inputStr.StartsWith("[")))
                {
                    request.Add("input", JObject.Parse(inputStr));
                }
                else
                {
                    request.Add("input", inputStr ?? "");
                }
            }
            else if (input is JObject)
            {
                request.Add("input", input as JObject);
            }
            else if (input is JToken)
            {
                request.Add("input", input as JToken);
            }
            else
            {
                request.Add("input", input != null ? input.ToString() : "");
            }

            return request;
        }

        // One generator for every call: a new time-seeded Random in quick succession repeats its
        // numbers, and the service refuses a repeated msgid.
        private static readonly Random random = new Random();

        /// <summary>
        /// Concatenates the institution code, a 14-digit yyyyMMddHHmmss timestamp and a five-digit
        /// number. With a 4-character code the id is 4 + 14 + 5 = 23 characters. Next's upper bound
        /// is exclusive, so the number lies in 10000..99998.
        /// </summary>
        private string GenerateMsgId()
        {
            int randomNum;
            // Random is not thread-safe, so concurrent callers are serialised on the shared
            // instance while drawing the number.
            lock (random) randomNum = random.Next(10000, 99999);
            return $"{FixmedinsCode}{DateTime.Now:yyyyMMddHHmmss}{randomNum}";
        }

        /// <summary>
        /// Replaces a top-level "key" value with asterisks for logging. Input that isn't a JSON
        /// object is returned unchanged. A parsed object is re-serialised in indented form, which
        /// the Execute log then compresses.
        /// </summary>
        private static string MaskSecret(string requestData)
        {
            try
            {
                JObject obj = JObject.Parse(requestData);
                if (obj["key"] != null)
                {
                    obj["key"] = "******";
                }
                return obj.ToString();
            }
            catch (Exception)
            {
                return requestData;
            }
        }

        /// <summary>
        /// Posts the envelope as UTF-8 JSON and returns the raw body. Failures are rethrown after
        /// recording an error text. The finally block always writes one log entry with the address,
        /// the masked request and either the body or that error text.
        /// </summary>
        private string SendRequest(string infno, string requestData)
        {
            var config = ApiUrlMapping[infno];
            string systemType = config.Item1;
            string endpoint = config.Item2;

            // Any code other than "collect" goes to the medpre address. A base with a trailing '/'
            // is trimmed so that a base ending in "/" plus "/api/viewImage" does not produce a
            // double slash. A null base address throws here and Execute reports it.
            string baseUrl = systemType == "collect" ? CollectServerUrl.TrimEnd('/') : MedPreServerUrl.TrimEnd('/');
            string url = baseUrl + endpoint;

            string systemName = systemType == "collect" ? "数据采集系统" : "医疗机构前置";
            Global.writeLog($"[CloudImage] [{systemName}] 请求URL: {url}");

            string request = MaskSecret(requestData);
            string response = "";
            string address = url;
            try
            {
                // This sets the process-wide protocol list, so it also affects every other HTTP
                // request made later in the same process.
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls |
                    System.Net.SecurityProtocolType.Tls11 |
                    System.Net.SecurityProtocolType.Tls12;

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.Timeout = TIMEOUT_MS;

                byte[] buffer = Encoding.UTF8.GetBytes(requestData);
                // The length is set from the encoded bytes, not the string length. This matters
                // because Chinese characters take three bytes each in UTF-8.
                httpWebRequest.ContentLength = buffer.Length;

                using (Stream stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(buffer, 0, buffer.Length);
                }

                // GetResponse throws a WebException for non-success HTTP statuses, so such replies
                // reach the catch block and are never parsed.
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8))
                {
                    response = streamReader.ReadToEnd();
                    return response;
                }
            }
            catch (Exception ex)
            {
                // The stack trace is cut to its first 500 characters to keep the log entry
                // bounded. If it is null, the expression yields null and the concatenation adds
                // nothing.
                response = "[ERROR] " + ex.Message + " (StackTrace: " + ex.StackTrace?.Substring(0, Math.Min(500, ex.StackTrace.Length)) + ")";
                throw;
            }
            finally
            {
                Global.writeLog(infno + ":" + address, request, response);
            }
        }

        /// <summary>
        /// Turns a service reply into errorCode 0, an empty errorMessage and result, but only when
        /// infcode is the string "0". Any other infcode becomes an error carrying err_msg or
        /// "未知错误". Output is read by the case-sensitive key "Output", and its absence gives an
        /// empty result object. A body that is not a JSON object is caught and reported as a parse
        /// error.
        /// </summary>
        private JObject ParseResponse(string responseStr)
        {
            try
            {
                var responseObj = JObject.Parse(responseStr);

                string infcode = JsonHelper.getDestValue(responseObj, "infcode");
                string err_msg = JsonHelper.getDestValue(responseObj, "err_msg");

                if (infcode == "0")
                {
                    var result = new JObject();
                    result.Add("errorCode", 0);
                    result.Add("errorMessage", "");

                    if (responseObj.ContainsKey("Output"))
                    {
                        result.Add("result", responseObj["Output"]);
                    }
                    else
                    {
                        result.Add("result", new JObject());
                    }

                    return result;
                }
                else
                {
                    return JsonHelper.setExceptionJson(-1, "云影像接口错误", string.IsNullOrEmpty(err_msg) ? "未知错误" : err_msg);
                }
            }
            catch (Exception ex)
            {
                return JsonHelper.setExceptionJson(-1, "解析响应异常", ex.Message);
            }
        }

        private string GetInfNoName(string infno)
        {
            // Unknown codes return "未知交易", so logging never fails on a bad code.
            return InfNoNameMapping.ContainsKey(infno) ? InfNoNameMapping[infno] : "未知交易";
        }

        #region 数据采集系统 - 患者基本信息 (11101-11202)

        /// <summary>
        /// 11101 患者基本信息上传
        /// </summary>
        public JObject UploadPatnBasInfo(object input)
        {
            // Each wrapper below only fixes the transaction code. The input contract (a JObject
            // with rcd_num) and the error-returning behaviour come entirely from Execute.
            return Execute("11101", input);
        }

        /// <summary>
        /// 11102 患者费用明细信息上传
        /// </summary>
        public JObject UploadPatnFeeDetail(object input)
        {
            return Execute("11102", input);
        }

        /// <summary>
        /// 11103 患者费用结算信息上传
        /// </summary>
        public JObject UploadPatnFeeSettle(object input)
        {
            return Execute("11103", input);
        }

        /// <summary>
        /// 11104 住院病案首页上传
        /// </summary>
        public JObject UploadInpMedRec(object input)
        {
            return Execute("11104", input);
        }

        /// <summary>
        /// 11105 住院病历记录上传
        /// </summary>
        public JObject UploadInpCaseRecord(object input)
        {
            return Execute("11105", input);
        }

        /// <summary>
        /// 11106 门急诊诊疗记录上传
        /// </summary>
        public JObject UploadOPEmrRecord(object input)
        {
            return Execute("11106", input);
        }

        /// <summary>
        /// 11107 急诊留观手术及抢救信息上传
        /// </summary>
        public JObject UploadEmrgObsSurgery(object input)
        {
            return Execute("11107", input);
        }

        /// <summary>
        /// 11108 医嘱明细记录上传
        /// </summary>
        public JObject UploadMedOrderDetail(object input)
        {
            return Execute("11108", input);
        }

        /// <summary>
        /// 11109 输血信息上传
        /// </summary>
        public JObject UploadBloodTransfusion(object input)
        {
            return Execute("11109", input);
        }

        /// <summary>
        /// 11110 护理操作生命体征测量记录上传
        /// </summary>
        public JObject UploadNursingVitalsign(object input)
        {
            return Execute("11110", input);
        }

        /// <summary>
        /// 11201 患者基本信息删除
        /// </summary>
        public JObject DeletePatnBasInfo(object input)
        {
            // Deletions use the same collect path as uploads. Only the infno in the envelope marks
            // this as a delete.
            return Execute("11201", input);
        }

        /// <summary>
        /// 11202 就诊业务数据删除
        /// </summary>
        public JObject DeleteVisitBizData(object input)
        {
            return Execute("11202", input);
        }

        #endregion

        #region 数据采集系统 - 机构登记信息 (113-115)

        /// <summary>
        /// 11301 新生儿信息上传登记
        /// </summary>
        public JObject UploadNewbornInfo(object input)
        {
            return Execute("11301", input);
        }

        /// <summary>
        /// 11302 死亡证明信息登记
        /// </summary>
        public JObject UploadDeathCert(object input)
        {
            return Execute("11302", input);
        }

        /// <summary>
        /// 11401 透析记录上传登记
        /// </summary>
        public JObject UploadDialysisRecord(object input)
        {
            return Execute("11401", input);
        }

        /// <summary>
        /// 11402 新冠疫苗接种信息上传登记
        /// </summary>
        public JObject UploadVaccinationRecord(object input)
        {
            return Execute("11402", input);
        }

        /// <summary>
        /// 11501 慢性病高危人群筛查走访服务记录上传登记
        /// </summary>
        public JObject UploadHighRiskScreening(object input)
        {
            return Execute("11501", input);
        }

        /// <summary>
        /// 11502 健康体检登记
        /// </summary>
        public JObject UploadHealthExamReg(object input)
        {
            return Execute("11502", input);
        }

        #endregion

        #region 医疗机构前置 - 检验检查 (121)

        /// <summary>
        /// 12101 临床检验报告上传
        /// </summary>
        public JObject UploadInspection(object input)
        {
            return Execute("12101", input);
        }

        /// <summary>
        /// 12102 临床检查报告上传
        /// </summary>
        public JObject UploadStudy(object input)
        {
            return Execute("12102", input);
        }

        /// <summary>
        /// 12103 病理检查报告上传
        /// </summary>
        public JObject UploadPathology(object input)
        {
            return Execute("12103", input);
        }

        /// <summary>
        /// 12104 细菌培养报告上传
        /// </summary>
        public JObject UploadBacterial(object input)
        {
            return Execute("12104", input);
        }

        /// <summary>
        /// 12105 检验检查报告删除
        /// </summary>
        public JObject DeleteReport(object input)
        {
            // Unlike the collect codes, this delete has its own medpre path, /api/deleteReport.
            return Execute("12105", input);
        }

        #endregion

        #region 医疗机构前置 - 结算信息 (122)

        /// <summary>
        /// 12201 检查报告结算信息上传
        /// </summary>
        public JObject UploadSettle(object input)
        {
            return Execute("12201", input);
        }

        /// <summary>
        /// 12202 检查报告结算信息删除
        /// </summary>
        public JObject DeleteSettle(object input)
        {
            return Execute("12202", input);
        }

        #endregion

        #region 医疗机构前置 - 预约信息 (123)

        /// <summary>
        /// 12301 预约挂号信息上传
        /// </summary>
        public JObject UploadAppointment(object input)
        {
            return Execute("12301", input);
        }

        /// <summary>
        /// 12302 预约挂号信息删除
        /// </summary>
        public JObject DeleteAppointment(object input)
        {
            return Execute("12302", input);
        }

        #endregion

        #region 医疗机构前置 - 影像调阅 (124)

        /// <summary>
        /// 12401 影像索引查询
        /// </summary>
        public JObject QueryImageIndex(object input)
        {
            // Query codes follow the same envelope and parsing. The query data is whatever the
            // service puts under "Output", returned as result.
            return Execute("12401", input);
        }

        /// <summary>
        /// 12402 影像浏览
        /// </summary>
        public JObject ViewImage(object input)
        {
            return Execute("12402", input);
        }

        #endregion

        /// <summary>
        /// Null, empty or whitespace values are ignored and the previous address is kept, so a
        /// blank config value cannot wipe an address already set.
        /// </summary>
        public void SetCollectServerUrl(string serverUrl)
        {
            if (!string.IsNullOrWhiteSpace(serverUrl))
            {
                CollectServerUrl = serverUrl.TrimEnd('/');
            }
        }

        public void SetMedPreServerUrl(string serverUrl)
        {
            if (!string.IsNullOrWhiteSpace(serverUrl))
            {
                MedPreServerUrl = serverUrl.TrimEnd('/');
            }
        }

        /// <summary>
        /// A blank key is ignored, leaving any previous key in place for the "key" envelope field.
        /// </summary>
        public void SetAPIKey(string apikey)
        {
            if (!string.IsNullOrWhiteSpace(apikey))
            {
                ApiKey = apikey;
            }
        }

        public void SetFixmedinsCode(string fixmedinsCode)
        {
            if (!string.IsNullOrWhiteSpace(fixmedinsCode))
            {
                FixmedinsCode = fixmedinsCode;
            }
        }

        /// <summary>
        /// Returns a new list so callers cannot alter the mapping table.
        /// </summary>
        public List<string> GetSupportedInfNos()
        {
            return new List<string>(ApiUrlMapping.Keys);
        }

        /// <summary>
        /// Compares against the exact system strings "collect" or "medpre". Any other value,
        /// including different case, yields an empty list.
        /// </summary>
        public List<string> GetInfNosBySystem(string systemType)
        {
            var result = new List<string>();
            foreach (var kvp in ApiUrlMapping)
            {
                if (kvp.Value.Item1 == systemType)
                {
                    result.Add(kvp.Key);
                }
            }
            return result;
        }
    }
}
