/*
 * Sends this client's requests to several remote services and returns each reply as a JObject. HIS
 * and insurance-platform calls go through invokeIrisService, a JSON POST whose target and
 * Authorization header come from two instance fields that invokeHISService or invokeInsuService
 * set just before the call. Center calls use an IInvokeCenter object, mobile-pay and one-code-pay
 * calls use InvokeRestCenter, prescription calls use a signed HTTP request, and large files are
 * streamed as Base64 inside a JSON envelope. Several methods put the target in the shared
 * Global.curEvt.URL before calling a transport, and the prescription transport reads it back, so
 * that order of steps matters. Most business calls record the exchange with saveCenterLog, which
 * itself posts to the insurance service, and with the Global log writers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DordaVik.Common;
using DordaVik.Forms;
using DordaVik.Helper;
using DordaVik.Variables;
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;
using DordaVik.Common.encrypt;
namespace DordaVik.Helper
{
    /// <summary>
    /// Holds only the current target URL and authorization for invokeIrisService; every other
    /// setting is read from Global configuration at call time.
    /// </summary>
    public class InvokeHelper
    {
        /// <summary>
        /// Set by invokeHISService or invokeInsuService right before each call, read by
        /// invokeIrisService, and also used in those methods' log titles.
        /// </summary>
        private string serviceURL;
        /// <summary>
        /// Sent verbatim as the Authorization header; taken from the HIS or insurance configuration
        /// of the current call.
        /// </summary>
        private string authorization;

        public InvokeHelper()
        {
            IniFile ini = new IniFile(DordaVik.Variables.Global.curEvt.path + "\\CenterServiceURL.ini");
        }

        #region 公用
        /// <summary>
        /// 调用Iris服务
        /// </summary>
        /// <param name="data"></param>
        /// <param name="serviceDesc">接口描述</param>
        /// <returns></returns>
        public JObject invokeIrisService(string data, string serviceDesc)
        {
            string result = "";
            JObject joResult = new JObject();
            
            try
            {
                // The callback accepts a server certificate only when the TLS handshake reported
                // no policy errors; ServicePointManager settings are process-wide, so this affects
                // every later HttpWebRequest in the application.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate (object s, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; };
                // Enables all four listed protocol versions so the server may negotiate any of
                // them; this is also a process-wide setting.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // serviceURL must already be set by the caller; WebRequest.Create throws on a null
                // or malformed address, and that lands in the catch below.
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(serviceURL);
                // The body is UTF-8, so ContentLength is the byte count, not the character count;
                // for example one Chinese character plus ten ASCII characters is 3 + 10 = 13
                // bytes.
                byte[] bytes = System.Text.Encoding.GetEncoding("UTF-8").GetBytes(data);
                webRequest.Method = "POST";
                webRequest.ContentLength = bytes.Length;
                webRequest.ContentType = "application/json";
                webRequest.Headers.Add("Authorization", authorization);
                // At most one automatic redirect is followed.
                webRequest.MaximumAutomaticRedirections = 1;
                webRequest.AllowAutoRedirect = true;
                Stream stream = webRequest.GetRequestStream();
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();

                // Non-success HTTP statuses make GetResponse throw WebException, so they come back
                // as the -1 exception JSON rather than the server's body.
                HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.GetResponse();

                result = this.getResponseData(httpWebResponse);
                // An empty or non-JSON reply makes JObject.Parse throw, which is also turned into
                // the exception JSON.
                joResult = JObject.Parse(result);
                return joResult;
            } catch(Exception ex)
            {
                // Failures are returned, not thrown: code -1, the caller's serviceDesc and the
                // exception message, built by JsonHelper.setExceptionJson.
                joResult = JsonHelper.setExceptionJson(-1, serviceDesc, ex.Message);
                result = JsonConvert.SerializeObject(joResult);
                return joResult;
            }
        }

        #region 调用iris服务
        /// <summary>
        /// 调用医保平台对应HIS服务接口
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public JObject invokeHISService(string data, string serviceDesc)
        {
            JObject joResult = new JObject();
            try
            {
                // The target is ip and url joined with a slash, e.g. ip "A" and url "B" give
                // "A/B".
                serviceURL = string.Format("{0}/{1}", Global.hisConfig.ip, Global.hisConfig.url);
                authorization = Global.hisConfig.authorization;
                // invokeIrisService catches its own errors, so the catch below only sees failures
                // outside it, such as reading the configuration.
                joResult = this.invokeIrisService(data, serviceDesc);
                return joResult;
            }catch(Exception ex)
            {
                // Whatever path is taken, the finally block writes the description, URL, request
                // and reply to the Iris log.
                joResult = JsonHelper.setExceptionJson(-1, serviceDesc, ex.Message);
                return joResult;
            }
            finally
            {
                //更新日志，记录调用记录
                Global.writeLog_Iris("" + serviceDesc + "(" + serviceURL + ")", JsonHelper.Compress(data), JsonHelper.Compress(joResult));
            }
        }

        /// <summary>
        /// 调用Iris服务器调用医保平台服务
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public JObject invokeInsuService(string data, string serviceDesc)
        {
            string result = "";
            JObject joResult = new JObject();
            try
            {
                // Same pattern as invokeHISService but with the insurance configuration;
                // saveCenterLog also sends its records through this method.
                serviceURL = string.Format("{0}/{1}", Global.insuConfig.ip, Global.insuConfig.url);
                authorization = Global.insuConfig.authorization;
                joResult = this.invokeIrisService(data, serviceDesc);
                // result is kept for the finally log; if the configuration read throws first, the
                // catch fills result instead, so the log always gets a reply string.
                result = JsonConvert.SerializeObject(joResult);
                return joResult;
            }
            catch (Exception ex)
            {
                joResult = JsonHelper.setExceptionJson(-1, serviceDesc, ex.Message);
                result = JsonConvert.SerializeObject(joResult);
                return joResult;
            }
            finally
            {
                //更新日志，记录调用记录
                Global.writeLog_Iris("" + serviceDesc + "(" + serviceURL + ")", JsonHelper.Compress(data), result);
            }
        }
        /// <summary>
        /// 获得响应数据
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private string getResponseData(HttpWebResponse response)
        {
            string result = "";
            // A null response yields an empty string, which JObject.Parse in invokeIrisService
            // then rejects as an error.
            if (response != null)
            {
                Stream stream = response.GetResponseStream();
                StreamReader sr = new StreamReader(stream);
                result = sr.ReadToEnd();
                sr.Close();
                // Closing the response releases its connection.
                response.Close();
            }
            return result;
        }
        #endregion
        #endregion
        #region 调用中心动态库
        /// <summary>
        /// Runs one call through the IInvokeCenter made by InvokeCenterFactory: Init must return 0
        /// before Business is called, and any other Init result becomes an infcode -1 object
        /// carrying the library's error text. The reply in pOutput is parsed as the result; there
        /// is no catch here, so a library or parse exception reaches the caller after the finally
        /// block has run.
        /// </summary>
        private JObject invokeCenterService(string data)
        {
            JObject joResult = new JObject();

            // A new center object is created on every call, so Init runs each time.
            IInvokeCenter invokeCenter = InvokeCenterFactory.create();
            string pOutput = "";
            string pErrMsg = "";
            try
            {
                int iResult = invokeCenter.Init(ref pErrMsg);
                if (iResult == 0)//初始化成功
                {
                    iResult = invokeCenter.Business(data, ref pOutput, ref pErrMsg);
                    joResult = JObject.Parse(pOutput);
                }
                else
                {
                    joResult.Add("infcode", -1);
                    joResult.Add("err_msg", "医保动态库初始化失败invokeInitByDLL:" + pErrMsg);
                }
            }
            finally
            {
                // The database log is skipped when the request text contains "infno": "9101"
                // written with one space after the colon; when logging, the same compressed
                // request and reply are passed as both wrapped and plain values, and after an
                // exception the reply is still the empty object.
                if (!data.Contains("\"infno\": \"9101\""))
                    saveCenterLog(JsonHelper.Compress(data), JsonHelper.Compress(joResult), JsonHelper.Compress(data), JsonHelper.Compress(joResult));
            }
            return joResult;
        }
        /// <summary>
        /// 调用动态库前，统一设置通讯医保中心的URL
        /// </summary>
        /// <param name="funNo"></param>
        private void prepareCallCenter(string funNo)
        {
            // Every trade number is sent to the single center URL from Global.inf.
            Global.curEvt.URL = Global.inf.centerURL;
        }
        /// <param name="funNO"></param>
        /// <param name="data">JObject</param>
        /// <returns></returns>
        public JObject invokeCenterService(string funNO,JObject data)
        {
            // In debug mode a CenterResult dialog shows the trade number and lets the operator
            // supply a reply; on OK that text is parsed and returned, with no center call and no
            // log. Any other dialog result falls through to the real call.
            if (Global.curEvt.enabledDebug)
            {
                CenterResult cr = new CenterResult();
                cr.setTradeNo(funNO);
                if (cr.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string input = cr.returnData;
                    return JObject.Parse(input);
                }
            }
            this.prepareCallCenter(funNO);
            // The JObject is serialized with JsonHelper.toJsonString, so the 9101 check in the
            // private overload depends on that serializer's spacing.
            return this.invokeCenterService(JsonHelper.toJsonString(data));
        }
        /// <param name="funNO"></param>
        /// <param name="data">string</param>
        /// <returns></returns>
        public JObject invokeCenterService(string funNO, string data)
        {
            // Same debug shortcut as the JObject overload; here the string is passed on unchanged.
            if (Global.curEvt.enabledDebug)
            {
                CenterResult cr = new CenterResult();
                cr.setTradeNo(funNO);
                if (cr.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string input= cr.returnData;
                    return JObject.Parse(input);
                }
            }
            this.prepareCallCenter(funNO);
            return this.invokeCenterService(data);
        }

        /// <summary>
        /// 下载医保文件
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public JObject DownloadCenterFile(string data)
        {
            // Unlike the business calls, this has no debug dialog and writes no log record.
            IInvokeCenter invokeCenter = InvokeCenterFactory.create();
            string pOutput = "";
            JObject joResult = new JObject();
            int iResult = invokeCenter.DownloadFile(data, ref pOutput);
            // On a non-zero code, pOutput is treated as error text and put into err_msg with
            // infcode -1; on zero it must be JSON or Parse throws to the caller.
            if (iResult == 0)
            {
                joResult = JObject.Parse(pOutput);
            }
            else
            {
                joResult.Add("infcode", -1);
                joResult.Add("err_msg", "下载文件失败DownloadFile:" + pOutput);
            }
            return joResult;
        }
        #endregion

        #region 大文件上传到医保

        /// <summary>
        /// 流式上传文件到医保服务器 (适用于手术录像等大文件场景)
        /// </summary>
        public int UploadFileAsJsonStream(string filePath, string fileName,
    ref string outputData, ref string pErrMsg)
{
    // Returns 0 with outputData set to the reply, or to its body member when present, and -1 with
    // pErrMsg and an exception JSON in outputData on failure. Both out values are cleared first so
    // a failure never leaves earlier text in them.
    outputData = "";
    pErrMsg = "";
    
    // Posts straight to the center URL with HttpWebRequest, not through IInvokeCenter, so
    // saveCenterLog is not called for uploads.
    string url = Global.inf.centerURL;
    string infno = "9101";
    
    try
    {
        // 标准化处理，报文ID最大长度30
        string tick = "H" + Global.inf.hospitalNO + DateTime.Now.ToString("yyyyMMddHHmmss") + new Random().Next(1000, 9999);
        // Example: with a 12-character hospital number the tick is 1 + 12 + 14 + 4 = 31
        // characters, so the last random digit is dropped to keep 30.
        string msgId = tick.Length > 30 ? tick.Substring(0, 30) : tick;

        // 创建 HTTP 请求
        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
        httpWebRequest.Method = "POST";
        httpWebRequest.ContentType = "application/json";
        httpWebRequest.UserAgent =
            "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
        // The request is sent as HTTP/1.0 with a fixed browser-style User-Agent.
        httpWebRequest.ProtocolVersion = HttpVersion.Version10;
        // === 1. 准备 JSON 前缀和后缀 (不占用太大内存)===
        long fileSize = new FileInfo(filePath).Length;
        Global.writeLog("文件大小: " + fileSize.ToString() + " 字节");
        
        // 计算 Base64 编码后的实际长度
        long base64Length = (fileSize + 2) / 3 * 4;

      // 生成 JSON 前缀（根据医保 XML 示例格式）
    string jsonPrefix = GenerateJsonPrefix(infno, msgId, fileName);
    // Closes the in string, then fsUploadIn, input and the outer object opened by the prefix, so
    // prefix plus Base64 plus suffix is one JSON document.
    string jsonSuffix ="\"}}}";
    
// Lengths are taken in UTF-8 bytes, so non-ASCII file or operator names are counted correctly in
// ContentLength.
byte[] prefixBytes = Encoding.UTF8.GetBytes(jsonPrefix);
byte[] suffixBytes = Encoding.UTF8.GetBytes(jsonSuffix);
        // 设置内容长度并关闭写缓冲，请求体边读边发，不整体缓存在内存中
        httpWebRequest.ContentLength = prefixBytes.Length + base64Length + suffixBytes.Length;
        // With buffering off, the bytes written must match ContentLength exactly; Base64 takes 4
        // characters per started 3-byte group, e.g. a 10-byte file gives (10 + 2) / 3 * 4 = 16,
        // and Base64 text is ASCII, so characters equal bytes.
        httpWebRequest.AllowWriteStreamBuffering = false;
        
        // Bytes written here go straight to the network; the using block closes the request stream
        // before GetResponse is called.
        using (Stream reqStream = httpWebRequest.GetRequestStream())
        {
        // === 2. 写入 JSON 前缀 ===
        reqStream.Write(prefixBytes, 0, prefixBytes.Length);

        // === 3. 流式读取并 Base64 编码写入 ===
        // 使用 12KB 缓冲区 (12288 字节) - 必须是 3 的倍数
        const int chunkSize = 12288; // 3 * 4096
        // 12288 bytes is 4096 three-byte groups, so a full chunk encodes to 16384 characters with
        // no '=' padding and consecutive chunks join into the same text as encoding the whole file
        // at once; only the last chunk may end with padding.
        byte[] fileBuffer = new byte[chunkSize];
        
        // FileShare.Read lets other readers open the file during the upload but not writers.
        using (FileStream fileStream = new FileStream(filePath, 
               FileMode.Open, FileAccess.Read, FileShare.Read, 8192, FileOptions.None))
        {
            int bytesRead;

    // An empty file writes no Base64 at all, leaving the in value empty.
    while ((bytesRead = fileStream.Read(fileBuffer, 0, fileBuffer.Length)) > 0)
    {
        // Logs once per chunk, e.g. 1,048,576 / 12288 rounds up to 86 entries for a 1 MB file.
        Global.writeLog(string.Format("读取到 {0} 字节", bytesRead));
        // 实时 Base64 编码（直接编码当前读取的字节，不拼接）
        string base64Chunk = Convert.ToBase64String(fileBuffer, 0, bytesRead);
        // 将 Base64 字符串转成 UTF8 Bytes 再发写入流
        byte[] base64Bytes = Encoding.UTF8.GetBytes(base64Chunk);
        // Each chunk is sent as soon as it is encoded, so memory holds only one chunk and its
        // text.
        reqStream.Write(base64Bytes, 0, base64Bytes.Length);
                
    }
        }

    // === 4. 写入 JSON 后缀 ===
    reqStream.Write(suffixBytes, 0, suffixBytes.Length);

    Global.writeLog("HTTP 请求体写入完成");
        }
        
Global.writeLog("1");
        
        // === 5. 获取响应 ===
        using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
        {
            // The whole reply is read as UTF-8; a non-success HTTP status throws WebException from
            // GetResponse and ends in the -1 path.
            outputData = GetResponseData(httpWebResponse);
        }
        Global.writeLog("2");
        // 解析返回结果，提取 body
        if (!string.IsNullOrEmpty(outputData))
        {
            // A non-JSON reply throws here and is reported as an upload failure even though the
            // file body was already sent.
            var fsResult = JObject.Parse(outputData);
            if (fsResult.ContainsKey("body"))
            {
                // Only the body member's JSON text is kept; other top-level members of the reply
                // are dropped.
                outputData = fsResult["body"].ToString();
            }
        }
        return 0;
    }
    catch (Exception ex)
    {
        pErrMsg = "流式上传失败: " + ex.Message;
        // outputData carries code -99 while the return value is -1, so callers can read either.
        outputData = JsonHelper.setExceptionJson(-99, "流式上传异常", ex.Message).ToString();
        return -1;
    }
}

    /// <summary>
    /// 安全转换 Stream 到 String，避免连续调用时的资源释放和重置位置异常
    /// </summary>
    public string StreamToString(Stream stream, Encoding encoding = null)
    {
        // Defaults to UTF-8 when no encoding is given.
        if (encoding == null) encoding = Encoding.UTF8;
        // 如果支持 Seek，将流位置重置回开头，解决第二次读取为空的问题
        if (stream.CanSeek)
        {
            // Non-seekable streams, such as network streams, are read from their current position.
            stream.Seek(0, SeekOrigin.Begin);
        }

        // StreamReader 实现了 IDisposable，使用 using 自动释放资源
        using (var reader = new StreamReader(stream, encoding))
        {
            // Disposing the reader also closes the stream, so the same stream cannot be read again
            // after this call.
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// 生成 JSON 前缀 (到 in 开始为止)
    /// </summary>
    private string GenerateJsonPrefix(string infno, string msgid, string fileName)
{
    // Builds the envelope text up to and including the opening quote of in, to be followed by the
    // Base64 data and the caller's suffix; inf_time takes the local clock when the prefix is
    // built, not when sending finishes.
    return "{\"infno\":\"" + infno + "\"," +
        "\"msgid\":\"" + msgid + "\"," +
        "\"mdtrtarea_admvs\":\"" + Global.inf.areaCode + "\"," +
        "\"recer_sys_code\":\"YBXT\"," +
        "\"dev_no\":\"2021\"," +
        "\"signtype\":\"SM2\"," +
        "\"infver\":\"v1.0\"," +
        "\"opter_type\":\"1\"," +
        "\"opter\":\"" + Global.user.ID + "\"," +
        "\"opter_name\":\"" + Global.user.name + "\"," +
        string.Format("\"inf_time\":\"{0:yyyy-MM-dd HH:mm:ss}\",", DateTime.Now) +
        "\"fixmedins_code\":\"" + Global.inf.hospitalNO + "\"," +
        "\"fixmedins_name\":\"" + Global.inf.hospitalName + "\"," +
        "\"sign_no\":\"" + Global.curEvt.signno + "\"," +
        "\"serv_code\":\"HH00029\"," +
        "\"serv_sign\":\"SERV_SIGN_PLACEHOLDER\"," +
        "\"input\":{" +
            "\"fsUploadIn\":{" +
                "\"filename\":\"" + EscapeJsonString(fileName) + "\"," +
                "\"fixmedins_code\":\"" + Global.inf.hospitalNO + "\"," +
                "\"in\":\"";
}

    /// <summary>
    /// 简单的 JSON 字符串转义 (处理反斜杠和引号)
    /// </summary>
    private string EscapeJsonString(string s)
    {
        // Backslash is replaced first so the backslashes added for quotes and control characters
        // are not doubled again, e.g. a"b becomes a\"b; a null name returns null, which
        // concatenates as an empty file name.
        return s?.Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
    }

    /// <summary>
    /// 获取 HTTP 响应数据
    /// </summary>
    private string GetResponseData(HttpWebResponse response)
{
    // Disposes both the reader and the response stream; the response itself is closed by the
    // caller's using block.
    using (Stream stream = response.GetResponseStream())
    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
    {
        return reader.ReadToEnd();
    }
}
#endregion

        /// <summary>
        /// 调用中心接口--微医缴服务
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public JObject invokeMPService(string funNO,string data)
        {
            // Parses the string first; invalid JSON throws to the caller because this overload has
            // no catch.
            JObject joData = JObject.Parse(data);
            return invokeMPService(funNO, joData);
        }

        /// <summary>
        /// 调用中心接口--微医缴服务
        /// </summary>
        /// <param name="funNO"></param>
        /// <param name="joInput"></param>
        /// <returns></returns>
        public JObject invokeMPService(string funNO, JObject joInput)
        {
            string result ="";
            JObject mpResult = new JObject();
            string appURL = "";


            try
            {
                #region 微医缴参数准备
                // Maps the trade number to a mobile-pay path; any other funNO leaves appURL empty,
                // so the request goes to the base URL.
                switch (funNO)
                {
                    case "6201":
                        appURL = "/org/local/api/hos/uldFeeInfo";
                        break;
                    case "6202":
                        appURL = "/org/local/api/hos/pay_order";
                        break;
                    case "6203":
                        appURL = "/org/local/api/hos/refund_Order";
                        break;
                    case "6301":
                        appURL = "/org/local/api/hos/query_order_info";
                        break;
                    case "6401":
                        appURL = "/org/local/api/hos/revoke_order";
                        break;
                }
                //将传入参数打包成微医缴参数
                EncryptHelper encrypt = new EncryptHelper(
                    Global.inf.MobilePay.appid,
                    Global.inf.MobilePay.secretKey,
                    Global.inf.MobilePay.publicKey,
                    Global.inf.MobilePay.privateKey);
                // setMPCenterInpar wraps funNO and the input into the mobile-pay request; the
                // EncryptHelper built above from appid, secret and key pair is used here only to
                // decrypt and verify the reply.
                string pInputMP = JsonHelper.setMPCenterInpar(funNO, joInput);
                // The full URL goes into the shared Global.curEvt.URL, which the final log line
                // also reads.
                Global.curEvt.URL = Global.inf.MobilePay.url + appURL;
                #endregion

                string outputData = "";
                string errMsg = "";
                // A debug reply returns before the inner try, so saveCenterLog is skipped, but the
                // outer finally still writes the file log.
                if (Global.curEvt.enabledDebug)
                {
                    CenterResult cr = new CenterResult();
                    cr.setTradeNo(funNO);
                    if (cr.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        result = cr.returnData;
                        return JObject.Parse(result);
                    }
                }
                try
                {
                    InvokeRestCenter invokeCenter = new InvokeRestCenter();
                    // The outcome is judged from outputData; a non-JSON reply throws at Parse and
                    // ends in the outer catch.
                    int iResult = invokeCenter.Business(pInputMP, ref outputData, ref errMsg);
                    mpResult = JObject.Parse(outputData);

                    string encData = JsonHelper.getDestValue(mpResult, "encData");
                    string signData = JsonHelper.getDestValue(mpResult, "signData");
                    // Only a reply carrying both encData and signData is decrypted and verified;
                    // any other parsed reply is returned as it came.
                    if(!string.IsNullOrEmpty(encData) && !string.IsNullOrEmpty(signData))
                    {
                        // The signature is checked over the reply with encData, signData and the
                        // original data removed and the decrypted data put back, so these removals
                        // must happen before verify.
                        mpResult.Remove("encData");
                        mpResult.Remove("signData");
                        mpResult.Remove("data");
                        var data1 = encrypt.decrypt(encData);
                        // This replaces Json.NET's global default settings, so from here on every
                        // JsonConvert call in the process that uses defaults parses floating
                        // numbers as decimal, e.g. an amount of 10.10 keeps both digits instead of
                        // becoming a double.
                        JsonConvert.DefaultSettings = () => new JsonSerializerSettings()
                        {
                            FloatParseHandling = FloatParseHandling.Decimal
                        };
                        // DeserializeObject without a type yields a JToken tree, which is carried
                        // into data for signing.
                        mpResult.Add("data", JToken.FromObject(JsonConvert.DeserializeObject(data1)));

                        bool check = encrypt.verify(mpResult, signData);
                        if (check)
                        {
                            // On success the whole result is replaced by the decrypted payload
                            // plus success "True", dropping the envelope's other members.
                            mpResult = JObject.Parse(data1);
                            mpResult.Add("success", "True");
                        }
                        else
                        {
                            Global.writeLog("验签失败，请核查!");
                            // On failure the envelope is kept without data and marked with success
                            // "False", infcode -1 and an error message.
                            mpResult.Remove("data");
                            mpResult["success"] = "False";
                            mpResult["infcode"] = -1;
                            mpResult["err_msg"] = "验签失败，请核查!";
                        }
                    }
                }
                finally
                {
                    // Logs the request and whatever mpResult holds at this point; after an
                    // exception that may be the empty or a partly built object.
                    saveCenterLog(JsonHelper.Compress(pInputMP), mpResult.ToString(), JsonHelper.Compress(pInputMP), mpResult.ToString());
                }
            }
            catch (Exception ex)
            {
                // An exception adds infcode -1 and err_msg only where the partial result lacks
                // them, and the object is returned, not thrown.
                if (mpResult["infcode"] == null)
                {
                    mpResult.Add("infcode", -1);
                }
                if (mpResult["err_msg"] == null)
                {
                    mpResult.Add("err_msg", "invokeCenterService(3):" + ex.Message);
                }
                result = JsonHelper.Compress(mpResult);
            }
            finally
            {
                //更新日志，记录调用记录
                Global.writeLog(funNO + "(" + Global.curEvt.URL + ")", joInput.ToString(), mpResult.ToString());
            }

            // Errors from the call therefore arrive as infcode and err_msg members rather than as
            // exceptions.
            return mpResult;
        }

        /// <summary>
        /// 把接口调用日志写到数据库
        /// </summary>
        private void saveCenterLog(string inParam, string outParam, string inParamPlain, string outParamPlain)
        {
            // dynamic lets code be set as a property on the JObject; together with the params
            // array it forms the request for the insurance service.
            dynamic paraIn = new JObject();
            string result = "";
            try
            {
                // Each argument must be JSON object text; anything else throws, is caught below
                // and written with writeLog_Iris, so a logging failure never reaches the calling
                // business method.
                JObject joInParamTmp = new JObject(JObject.Parse(inParam));
                // Only the wrapped input goes through Utils.removeWrapper; the other three values
                // are copied as they are.
                JObject joInParam = DordaVik.Common.Utils.removeWrapper(joInParamTmp);

                JObject joOutParam = new JObject(JObject.Parse(outParam));
                JObject joInParamPlain = new JObject(JObject.Parse(inParamPlain));
                JObject joOutParamPlain = new JObject(JObject.Parse(outParamPlain));

                JArray jarr = new JArray();
                JObject joChildren = new JObject();
                joChildren.Add("inParam", JObject.FromObject(joInParam));
                joChildren.Add("outParam", JObject.FromObject(joOutParam));
                joChildren.Add("inParamPlain", JObject.FromObject(joInParamPlain));
                joChildren.Add("outParamPlain", JObject.FromObject(joOutParamPlain));
                // Hospital, interface, user and patient identifiers are read from Global when the
                // record is built.
                joChildren.Add("HospitalDr", Global.inf.hospitalDr);
                joChildren.Add("InterfaceDr", Global.inf.interfaceDr);
                joChildren.Add("updateUserID", Global.user.ID);
                joChildren.Add("psn_no", Global.pat.psn_no);
                jarr.Add(joChildren);
                paraIn.code = Business.MIIrisServices.SAVE_CENTER_LOG;
                paraIn.Add("params", jarr);
                // Sent through invokeInsuService, which writes its own Iris log of this call; the
                // reply is kept in result but this method returns nothing.
                result = this.invokeInsuService(paraIn.ToString(), "保存日志到数据库").ToString();
            }
            catch (Exception ex)
            {
                result = JsonHelper.setExceptionJson(-100, "保存日志异常", ex.Message).ToString();
                Global.writeLog_Iris("保存日志异常:" + result.ToString());
            }
        }
        /// <summary>
        /// 生产环境处方
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private JObject invokeCenterServicePresCir(string data)
        {
            // Posts data to Global.curEvt.URL, which the public overload sets first, as a request
            // signed by APIGATEWAY_SDK.Signer with the key and secret from the PresCir settings.
            string resultString = "";
            JObject resultOut = new JObject();
            try
            {

                var signer = new APIGATEWAY_SDK.Signer();

                //设置APPKey
                signer.Key = Global.inf.PresCir.privateKey;

                //设置AppSecret
                signer.Secret = Global.inf.PresCir.secretKey;

                string req_time = TimeStamp.get13().ToString();
                string nonce = Guid.NewGuid().ToString();

                //创建HttpRequest类对象
                var httpRequest = new APIGATEWAY_SDK.HttpRequest("POST", new Uri(Global.curEvt.URL), null, null);
                //设置HTTP Header 
                httpRequest.headers.Add("charset", "UTF-8");
                //设置HTTP Body
                httpRequest.body = data;


                // Signing happens after the body and charset header are set; Sign returns the
                // request object that is actually sent, and the body is then written into it.
                var generatedHttpRequest = signer.Sign(httpRequest);


                //设置Content-Type
                generatedHttpRequest.ContentType = "application/json;charset=utf8";
                //设置连接超时时间，建议设置的长一点，保证网络未出问题是，服务器响应的接收是完整
                generatedHttpRequest.Timeout = 50000;
                try
                {

                    //根据请求对象向请求的原始Stream对象中写入数据
                    using (StreamWriter streamWriter = new StreamWriter(generatedHttpRequest.GetRequestStream()))
                    {
                        //将请求消息的Body写入请求的原始Stream
                        streamWriter.Write(httpRequest.body);

                        // StreamWriter defaults to UTF-8 without a byte-order mark, matching the
                        // declared charset.
                        streamWriter.Flush();
                    }




                    //获得http的响应对象
                    using (var webResponse = (HttpWebResponse)generatedHttpRequest.GetResponse())
                    //为了获取响应的消息的Body，根据响应对象新建一个Stream读对象
                    using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
                    {
                        //将响应消息的Body从StreamReader读取出来
                        resultString = streamReader.ReadToEnd();
                        webResponse.Close();
                    }
                    // A reply that is not JSON throws an exception other than WebException, which
                    // the outer handler turns into infcode -1.
                    resultOut = JObject.Parse(resultString);
                    return resultOut;
                }
                catch (WebException ex)
                {

                    // HTTP error statuses arrive here with the server's response attached; its
                    // body is read and returned inside a -99 error object.
                    HttpWebResponse webResponse = (HttpWebResponse)ex.Response;

                    if (webResponse != null)
                    {
                        //根据响应对象新建一个Stream读对象
                        using (webResponse)
                        using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
                        {
                            //将响应消息的Body从StreamReader读取出来
                            return JsonHelper.setExceptionJson(-99, "centerServeiceInvok中获得响应流异常(a)", streamReader.ReadToEnd() + "异常内容：" + ex.Message);
                        }



                    }
                    else
                    {

                        // No response at all, such as a timeout or connection failure, gives a -99
                        // object with only the exception message.
                        resultString = "异常:" + ex.Message;
                        return JsonHelper.setExceptionJson(-99, "centerServeiceInvok中获得响应流异常(b)", ex.Message);
                    }

                }
            }
            catch (Exception ex)
            {
                resultString = "调用中心服务异常" + ex.Message;
                // Other failures, such as a malformed URL, produce infcode -1 with the exception
                // message.
                resultOut.Add("infcode", -1);
                resultOut.Add("err_msg", "invokeCenterService(Exception_Last):" + ex.Message);
                return resultOut;
            }
        }
        /// <summary>
        /// 调用中心接口--生产环境处方
        /// </summary>
        /// <param name="funNO"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public JObject invokeCenterServicePresCir(string funNO, string data)
        {
            string result = "";
            JObject centerResult = new JObject();
            try
            {
                //从原配置文件“CenterServiceURL.ini”中读取到的是统一的服务地址。现在生产环境处方需要URL转向，因此在传输前针对生产环境处方，做一个URL转向
                //"2.1.7.15.7.1  获得参数，每次获取的范围为一个可定制的日期形式（每次获取10天）内，所约定HIS服务商待发送的处方文件列表"方法对应的接口服务请求路径
                if (funNO == "7101")
                {
                    // Trade numbers 7101 to 7109 and 7112 each map to their own path under the
                    // prescription base URL; the URL must be set here because the private overload
                    // reads it.
                    Global.curEvt.URL = Global.inf.PresCir.url+ "/fixmedins/uploadChk";
                }
                //"2.1.7.15.7.11 上传处方数字签名值方法"方法对应的接口服务请求路径
                else if (funNO == "7102")
                {
                    Global.curEvt.URL = Global.inf.PresCir.url + "/fixmedins/rxFixmedinsSign";
                }
                //"2.1.7.15.7.12 上传PDF处方文档方法"方法对应的接口服务请求路径
                else if (funNO == "7103")
                {
                    Global.curEvt.URL = Global.inf.PresCir.url + "/fixmedins/rxFileUpld";
                }
                //"2.1.7.15.7.15  定点医药机构撤销电子处方方法"方法对应的接口服务请求路径
                else if (funNO == "7104")
                {
                    Global.curEvt.URL = Global.inf.PresCir.url + "/fixmedins/rxUndo";
                }
                //2.1.7.15.7.17 获取定点医药机构处方明细-后置审方
                else if (funNO == "7105")
                {
                    Global.curEvt.URL = Global.inf.PresCir.url + "/fixmedins/hospRxDetlQuery";
                }
                //2.1.7.15.7.10 获取定点医药机构处方审方结果信息
                else if (funNO == "7106")
                {
                    Global.curEvt.URL = Global.inf.PresCir.url + "/fixmedins/rxChkInfoQuery";
                }
                //2.1.7.15.7.14 查询处方审方信息
                else if (funNO == "7107")
                {
                    Global.curEvt.URL = Global.inf.PresCir.url + "/fixmedins/rxSetlInfoQuery";
                }
                //2.1.7.15.7.18 回写前置/后置审方信息
                else if (funNO == "7108")
                {
                    Global.curEvt.URL = Global.inf.PresCir.url + "/fixmedins/rxChkInfoCallback";
                }
                //2.1.7.15.7.19 处方审方结算信息回写
                else if (funNO == "7109")
                {
                    Global.curEvt.URL = Global.inf.PresCir.url + "/fixmedins/rxSetlInfoCallback";
                }
                else if (funNO == "7112")
                {
                    Global.curEvt.URL = Global.inf.PresCir.url + "/fixmedins/circDrugQuery";
                }
                else
                {
                    // Fallback, e.g. funNO 7110 goes to Global.inf.centerURL but is still signed
                    // with the prescription keys.
                    Global.curEvt.URL = Global.inf.centerURL;
                }

                // The private overload returns error objects instead of throwing, so the catch
                // here handles failures outside it, such as a missing configuration; prescription
                // calls write only the file log, never saveCenterLog.
                centerResult = this.invokeCenterServicePresCir(data);
                result = JsonHelper.Compress(centerResult);
                return centerResult;
            }
            catch (Exception ex)
            {

                if (centerResult["infcode"] == null)
                {
                    centerResult.Add("infcode", -1);
                }
                if (centerResult["err_msg"] == null)
                {
                    centerResult.Add("err_msg", "invokeCenterServicePresCir(3):" + ex.Message);
                }
                result = JsonHelper.Compress(centerResult);
                return centerResult;
            }
            finally
            {
                //更新日志，记录调用记录
                Global.writeLog(funNO + "(" + Global.curEvt.URL + ")", JsonHelper.Compress(data), centerResult.ToString());
            }
        }

        #region 一码付单独服务


        /// <summary>
        /// 调用中心接口--一码付服务
        /// </summary>
        /// <param name="funNO"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public JObject invokeOneCodePayService(string funNO, string data)
        {
            // Parses the string first; invalid JSON throws to the caller because this overload has
            // no catch.
            JObject joData = JObject.Parse(data);
            return invokeOneCodePayService(funNO, joData);
        }


        /// <summary>
        /// 调用一码付专用服务（超级医保基金一体化服务MOD060工程）
        /// </summary>
        /// <param name="funNO"></param>
        /// <param name="joInput"></param>
        /// <returns></returns>
        public JObject invokeOneCodePayService(string funNO, JObject joInput)
        {
            JObject resultInfo = new JObject();
            string appURL = "";


            try
            {
                #region 一码付参数准备
                // Two named operations map to paths; any other funNO leaves appURL empty, so the
                // base URL is used.
                switch (funNO)
                {
                    //医院调用，用于查询患者自主选择医保结算状态
                    case "QuerySignedPayStatus":
                        appURL = "/cfc/api/signedQuery";
                        break;
                    //医院调用，用于病人离院前生成授权码卡片
                    case "GetPayCert":
                        appURL = "/cfc/api/genPayCert";
                        break;
                }
                //将传入参数打包成一码付参数
                string pInputOneCodePay = JsonHelper.setOneCodePayInpar(joInput);
                // setOneCodePayInpar receives only the input, so the operation is chosen solely by
                // this URL path.
                Global.curEvt.URL = Global.inf.oneCodePay.url + appURL;
                #endregion

                string outputData = "";
                string errMsg = "";
                // A debug reply returns before the inner try, so saveCenterLog is skipped while
                // the outer finally still logs.
                if (Global.curEvt.enabledDebug)
                {
                    CenterResult cr = new CenterResult();
                    cr.setTradeNo(funNO);
                    if (cr.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        string result = cr.returnData;
                        return JObject.Parse(result);
                    }
                }
                try
                {
                    InvokeRestCenter invokeCenter = new InvokeRestCenter();
                    int iResult = invokeCenter.Business(pInputOneCodePay, ref outputData, ref errMsg);
                    // Unlike mobile pay, the reply is neither decrypted nor verified; it is parsed
                    // and returned as it is.
                    resultInfo = JObject.Parse(outputData);
                    // The return runs the inner finally, which writes the database log, and then
                    // the outer finally, which writes the file log.
                    return resultInfo;
                }
                finally
                {
                    saveCenterLog(JsonHelper.Compress(pInputOneCodePay), resultInfo.ToString(), JsonHelper.Compress(pInputOneCodePay), resultInfo.ToString());
                }
            }
            catch (Exception ex)
            {
                // Errors use code and message members, not infcode and err_msg as the other
                // services do, so callers of this method must check code.
                if (resultInfo["code"] == null)
                {
                    resultInfo.Add("code", -1);
                }
                if (resultInfo["message"] == null)
                {
                    resultInfo.Add("message", "invokeOneCodePayService:" + ex.Message);
                }
                return resultInfo;
            }
            finally
            {
                //更新日志，记录调用记录
                Global.writeLog(funNO + "(" + Global.curEvt.URL + ")", joInput.ToString(), resultInfo.ToString());
            }
        }

        #endregion
    }
}
