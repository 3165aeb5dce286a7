/*
 * Builds outgoing JSON requests for several remote services and turns their JSON replies into an
 * integer status plus a message. The request builders (setCenterInpar, setCenterInpar_plain,
 * setIrisInpar, setCenterInparPresCirNew, setOneCodePayInpar, setMPCenterInpar) read settings from
 * Global.inf, Global.user, Global.pat and Global.curEvt, so those must be filled before they are
 * called. Some builders also write back into that state: they set Global.curEvt.msgid and
 * Global.pat.mdtrtarea_admvs. The parse*RtnValue methods read reply fields through getDestValue,
 * which logs a missing path and yields "", so each parser decides success by comparing field text
 * against "" or "0". The remaining members are general helpers for serializing, path lookup and
 * whitespace removal.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DordaVik.Variables;
using SM2Crypto.Lib;
using DordaVik.Common.SMLib;
using DordaVik.Common;

namespace DordaVik.Helper
{
    public class JsonHelper
    {
        /// <summary>
        /// 生成JSON
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string toJsonString(object obj,Boolean missingNull)
        {
            // With missingNull true, properties whose value is null are left out of the output;
            // the output is always indented.
            JsonSerializerSettings jsSettings = new JsonSerializerSettings();
            if (missingNull)
            {
                jsSettings.NullValueHandling = NullValueHandling.Ignore;
            }
            return JsonConvert.SerializeObject(obj, Formatting.Indented, jsSettings);
        }
        public static string toJsonString(object obj)
        {
           // This overload always drops null-valued properties.
           return JsonHelper.toJsonString(obj, true);
        }
        /// <summary>
        /// 将JSON转换为对象
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static Object toObject(String json)
        {
            // Without a target type, Newtonsoft returns a JToken such as JObject, JArray or
            // JValue, so callers must cast the result themselves.
            return JsonConvert.DeserializeObject(json);   
        }
        public static T toObject<T>(JObject joObject)
        {
            return joObject.ToObject<T>();
        }
        public static T getOutput<T>(JObject response)
        {
            // Returns the "output" sub-object when the reply has one, otherwise converts the whole
            // reply to T.
            if (response.ContainsKey("output"))
            {
                return response["output"].ToObject<T>();
            }
            else
            {
                return response.ToObject<T>();
            }
        }
        public static T getResult<T>(JObject response)
        {
            // Only errorCode "0" yields a value; any other code, or a result that is neither
            // JObject nor JArray by exact runtime type, falls through to default(T).
            Response rep = response.ToObject<Response>();
            if (rep.errorCode == "0")
            {
                if (rep.result?.GetType() == typeof(JObject))
                {
                    JObject jo = (JObject)rep.result;
                    JArray ja = jo.Value<JArray>("rows");
                    // With a non-empty "rows" array, the whole array is converted, so T is
                    // expected to be a collection type here. For example,
                    // {"errorCode":"0","result":{"rows":[{},{}]}} gives a T built from two rows,
                    // while an empty or absent rows array converts the result object itself.
                    if (ja?.Count > 0)
                    {
                        return ja.ToObject<T>();
                    }
                    else
                    {
                        return jo.ToObject<T>();
                    }
                }
                else if (rep.result?.GetType() == typeof(JArray))
                {
                    JArray ja = (JArray)rep.result;
                    if (ja?.Count > 0)
                    {
                        // For an array result, only the first element is converted and any later
                        // elements are ignored.
                        return ja[0].ToObject<T>();
                    }
                }
            }
            return default(T);
        }
        /// <summary>
        /// 解析出需要的值
        /// </summary>
        /// <param name="jo"></param>
        /// <param name="destPath"></param>
        /// <returns>null时为，元素值为null或者路径不对</returns>
        public static T parseObject<T>(JObject jo, String destPath)
        {
            // The "$." prefix makes destPath a JSONPath from the root, such as "data.encData". A
            // path that matches nothing gives C# null, so the call logs and returns default(T).
            JToken jt = jo.SelectToken("$." + destPath);
            if (jt!=null)
            {                
               return jt.ToObject<T>();
            }
            else
            {
                Global.writeLog(destPath+"的JToken属性值为空");
                return default(T);
            }
        }
        public static string getDestValue(JObject jo, String destPath)
        {
            JToken jt = jo.SelectToken("$." + destPath);
            if (jt!=null)
            {
                // A string value comes back without quotes, an object or array as indented JSON,
                // and a boolean as "True" or "False". parseMPRtnValue relies on that last form.
                return jt.ToString();
            }
            else
            {
                Global.writeLog(destPath+"的JToken属性值为空");
                // An empty string stands for "not found". The parsers below treat "" as an absent
                // field, so a field that is present but holds an empty string looks the same as a
                // missing one.
                return "";
            }
        }
        public static string getDestProperty(JObject jo, String propertyName)
        {
            // Only direct children of jo are searched, by exact name; no path syntax applies here.
            JProperty jp = jo.Property(propertyName);
            if (jp!=null)
            {
                String json1 = jp.ToString();                
                // JProperty.ToString gives "\"name\": value". Wrapping it in braces turns it into
                // a one-property object text, for example "{ \"a\": 1}".
                String json = "{ " + json1+ "}";
                return json;
            }
            else
            {
                Global.writeLog(propertyName +"的JProperty属性值为空");
                return "";
            }
        }
        /// <summary>
        /// 去掉json中的换行符合空格符
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static string Compress(string json)
        {
            StringBuilder sb = new StringBuilder();

            using (StringReader sr = new StringReader(json))
            {
                // Read returns -1 at the end of the input, which ends the loop.
                int ch = -1;
                int last = -1;
                bool isInStr = false;
                // Quote state flips on each unescaped double quote, so isInStr is true only
                // between an opening quote and its closing quote.
                while ((ch = sr.Read()) > -1)
                {
                    // Quote tracking looks one character back. A backslash that was itself escaped
                    // is not kept as last, so the closing quote of e.g. "a\\" still ends the string.
                    if (last != '\\' && ch == '"')
                    {
                        if (!isInStr)
                        {
                            isInStr = true;
                        }
                        else
                        {
                            isInStr = false;
                        }
                    }
                    // Whitespace is dropped only outside string literals. For example, { "a b" : 1
                    // } becomes {"a b":1}.
                    if (!char.IsWhiteSpace((char)ch) || isInStr)
                        sb.Append((char)ch);
                    last = (last == '\\' && ch == '\\') ? -1 : ch;
                }
            }
            return sb.ToString();
        }   
        /// <summary>
        /// 去掉json中的换行符合空格符
        /// </summary>
        /// <param name="jsonObj"></param>
        /// <returns></returns>
        public static string Compress(JObject jsonObj)
        {
            // SerializeObject defaults to Formatting.None, which gives the same compact form
            // without a character scan.
            string json = JsonConvert.SerializeObject(jsonObj);
            return json;
        }
        /// <summary>
        /// 设置Exception参数
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="eventName"></param>
        /// <param name="errorMessage"></param>
        /// <returns>exJson</returns>
        public static JObject setExceptionJson(int errorCode, String eventName, String errorMessage)
        {
            // Assigning to members of a dynamic JObject creates those properties. For example,
            // eventName "setIrisInpar:" produces an errorMessage that begins "setIrisInpar:提示：".
            dynamic jo = new JObject();
            jo.errorCode = errorCode;
            jo.errorMessage = eventName + "提示：" + errorMessage;           
           
            return jo;
        }
        /// <summary>
        /// 返回值解析
        /// </summary>
        /// <param name="json"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public static int parseCenterReturnJson(JObject json, out String errorMsg)
        {
            try
            {
                errorMsg = "";
                // A missing infcode makes the indexer return null, so the ToString call throws.
                // Non-numeric text makes int.Parse throw. Both cases land in the catch block and
                // return -1.
                int i=int.Parse(json["infcode"].ToString());
                if (i != 0)
                {
                    errorMsg = json["err_msg"].ToString();
                }
                // infcode is parsed a second time here. The returned number is the reply's own
                // code, so a reply code of -1 can be told apart from a failure only by errorMsg.
                return int.Parse(json["infcode"].ToString());
            }
            catch (Exception e)
            {
                errorMsg = "parseCenterReturnJson" + e.Message;
                // On failure, errorMsg starts with the method name, followed by the exception
                // text.
                return -1;
            }
        }

        /// <summary>
        /// 返回值解析
        /// </summary>
        /// <param name="joRtn"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public static int parseCenterRtnValue(JObject joRtn, out string errorMsg)
        {
            try
            {
                // The three code fields are checked in a fixed order and the first non-empty one
                // decides the result. The mere presence of "code", even with the value "0",
                // returns -1.
                String infcode = getDestValue(joRtn, "code");
                String errcode = getDestValue(joRtn, "errcode");
                String errorCode = getDestValue(joRtn, "errorCode");

                if (infcode != "")//5.2.1查询定点医药机构信息
                {
                    errorMsg = getDestValue(joRtn, "message");
                    return -1;
                }
                else if (errcode != "")
                {
                    errorMsg = getDestValue(joRtn, "errmsg");
                    return -1;
                }
                else if (errorCode != "")
                {
                    // Only the errorCode form returns -2, which lets callers tell it apart from
                    // the other error forms.
                    errorMsg = getDestValue(joRtn, "errorMessage");
                    return -2;
                }
                else
                {
                    errorMsg = getDestValue(joRtn, "err_msg"); ;
                    // When none of the three code fields is present, infcode decides the result.
                    // If infcode is also missing, int.Parse("") throws, and the catch block
                    // returns -1 with the exception text.
                    return int.Parse(getDestValue(joRtn, "infcode"));
                }
            }
            catch (Exception e)
            {
                errorMsg = "解析中心返参发生异常：" + e.Message;
                return -1;
            }
        }
        /// <summary>
        /// 返回值解析
        /// </summary>
        /// <param name="joRtn"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public static int parseComRtnValue(JObject joRtn,out string errorMsg)
        {
            try
            {
                String errCode = getDestValue(joRtn, "code");
                errorMsg = getDestValue(joRtn, "message");
                // Success requires code to be exactly "0"; a missing code reads as "" and counts
                // as failure. errorMsg always holds message, or "" when there is none.
                if(errCode!="0")
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception e)
            {
                errorMsg = "解析中心返参发生异常：" + e.Message;
                return -1;
            }            
        }
        /// <summary>
        /// 返回值解析
        /// </summary>
        /// <param name="joRtn"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public static int parseMPRtnValue(JObject joRtn,out string errorMsg)
        {
            try
            {
                String success = getDestValue(joRtn, "success");
                String message = getDestValue(joRtn, "message");
                String encData = getDestValue(joRtn, "encData");//加密data
                // A JSON boolean true renders as "True" through getDestValue. A string value
                // "true" would not match and is treated as failure.
                if (success != "True")
                {
                    errorMsg = message;
                    return -1;
                }
                else
                {
                    // On success, errorMsg carries the whole reply as indented text so the caller
                    // can parse it again.
                    errorMsg = joRtn.ToString();
                    return 0;
                }
            }
            catch (Exception e)
            {
                errorMsg = "解析中心返参发生异常：" + e.Message;
                return -1;
            }
        }
        /// <summary>
        /// 设置入参 中心接口入参格式
        /// </summary>
        /// <param name="infno"></param>
        /// <param name="input"></param>
        public static string setCenterInpar_plain(String infno, String input)
        {
            // Input that is not a JSON object makes this cast throw, and nothing here catches it.
            JObject joInput = (JObject)JsonConvert.DeserializeObject(input);
            return setCenterInpar_plain(infno, joInput);
        }
        public static string setCenterInpar_plain(String infno, JObject joInput)
        {
            dynamic json = new JObject();
            json.infno = infno;
            // The msgid is the hospital number followed by an 18-digit local timestamp that runs
            // down to ten-thousandths of a second. It is also kept in Global.curEvt.msgid after
            // the call, and two calls within the same tick get the same id.
            Global.curEvt.msgid = Global.inf.hospitalNO + DateTime.Now.ToString("yyyyMMddHHmmssffff");
            json.msgid = Global.curEvt.msgid;
            json.mdtrtarea_admvs = Global.inf.areaCode;

            // The area code is written into Global.pat as a side effect before the patient's
            // insurance area is read.
            Global.pat.mdtrtarea_admvs = Global.inf.areaCode;
            json.insuplc_admdvs = Global.pat.insuplc_admdvs;

            json.recer_sys_code = Global.inf.recivedSystem;
            json.dev_no = Global.inf.dev_no;
            json.dev_safe_info = Global.inf.dev_safe_info;
            json.cainfo = Global.inf.cainfo;
            json.signtype = Global.inf.signatureType;
            json.infver = Global.inf.version; //设置接口版本号
            json.opter_type = Global.user.type;
            json.opter = Global.user.ID;
            json.opter_name = Global.user.name;
            json.inf_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            json.fixmedins_code = Global.inf.hospitalNO;
            json.fixmedins_name = Global.inf.hospitalName;
            json.sign_no = Global.curEvt.signno;
            json.enc_type = "";

            json.Add("input",joInput);

            // The header, with input attached, goes to Utils.Wrapper, and the text of that call's
            // result is returned. This differs from setCenterInpar, which serializes the wrapper
            // result with toJsonString.
            var utils = Utils.Wrapper(json);
            return utils.ToString();
        }
        /// <summary>
        /// Iris调用原子中心服务接口设置入参
        /// </summary>
        /// <param name="code"></param>
        /// <param name="joParam"></param>
        /// <returns>joout</returns>
        public static JObject setIrisInpar(String code, JObject joParam)
        {
            try {
                dynamic jo = new JObject();
                jo.code = code;
                JArray jarr = new JArray();
                // A single parameter object is placed in an array, because the request shape
                // always carries "params" as an array.
                jarr.Add(joParam);
                jo.Add("HospitalDr",Global.inf.hospitalDr);
                jo.Add("InterfaceDr", Global.inf.interfaceDr);
                jo.Add("params", JArray.FromObject(jarr));
                jo.Add("session", Global.curEvt.jaSession);
                // Global.curEvt.jaSession is attached as "session", so the current session state
                // must be set beforehand.
                return jo;
            }
            catch(Exception e)
            {
                // Failures are returned as an error object rather than thrown. Callers get a
                // JObject either way and must check for errorCode.
                return setExceptionJson(-1,"setIrisInpar:",e.Message);
            }
        }
        /// <summary>
        /// Iris调用原子中心服务接口设置入参
        /// </summary>
        /// <param name="code"></param>
        /// <param name="jaParams"></param>
        /// <returns>joout</returns>
        public static JObject setIrisInpar(String code, JArray jaParams)
        {
            try {
                dynamic jo = new JObject();
                jo.code = code;
                jo.Add("HospitalDr", Global.inf.hospitalDr);
                jo.Add("InterfaceDr", Global.inf.interfaceDr);
                // The caller's array is used directly as "params" and is not wrapped again.
                jo.Add("params", jaParams);
                jo.Add("session", Global.curEvt.jaSession);
                return jo;
            }
            catch(Exception e)
            {
                return setExceptionJson(-1,"setIrisInpar:",e.Message);
            }
        }
        /// <summary>
        /// 返回值解析
        /// </summary>
        /// <param name="joRtn"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public static int parseIrisRtnValue(JObject joRtn, out string errorMsg)
        {
            try
            {
                errorMsg = getDestValue(joRtn, "errorMessage");
                // The reply's errorCode is returned as-is. If it is missing, int.Parse("") throws
                // and the catch block returns -1 with the Iris-specific message.
                return int.Parse(getDestValue(joRtn, "errorCode"));
            }
            catch (Exception e)
            {
                errorMsg = "解析Iris返参发生异常：" + e.Message;
                return -1;
            }
        }
        /// <summary>
        /// 设置Iris中心服务接口返回值
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorMessage"></param>
        /// <param name="joResult"></param>
        /// <returns></returns>
        public static JObject setIrisReturnValue(int errorCode, String errorMessage, JObject joResult)
        {
            try
            {
                // The result has the same errorCode/errorMessage shape as setExceptionJson, plus a
                // "result" object.
                dynamic jo = new JObject();
                jo.errorCode = errorCode;
                jo.errorMessage = errorMessage;
                jo.Add("result", joResult);              
                return jo;
            }
            catch (Exception e)
            {
                return setExceptionJson(-1, "setIrisReturnValue:", e.Message);
            }
        }
        /// <summary>
        /// 设置入参 中心接口入参格式
        /// </summary>
        /// <param name="infno"></param>
        /// <param name="input"></param>
        public static string setCenterInpar(String infno, String input)
        {
            //注意input的json格式，住院业务有可能为{}
            JObject joInput = (JObject)JsonConvert.DeserializeObject(input);

            // Input that is not a JSON object fails at the cast above, before any header is built.
            return setCenterInpar(infno, joInput);
        }


        /// <summary>
        /// 设置入参 中心接口入参格式明文获取返参oneCodePay
        /// </summary>
        /// <param name="infno"></param>
        /// <param name="txtData"></param>
        public static string setMPCenterInpar(String infno, String txtData)
        {
            //加密后json串
            EncryptHelper sm2Encrypt = new EncryptHelper(Global.inf.MobilePay.appid, Global.inf.MobilePay.secretKey, Global.inf.MobilePay.publicKey, Global.inf.MobilePay.privateKey);
            // A new EncryptHelper is built from the MobilePay settings on every call. The unsorted
            // txtData is what gets encrypted.
            String sortedData = SignUtil.SortInput(Newtonsoft.Json.Linq.JObject.Parse(txtData));
            String ret = "";
            // Only the encrypted text is returned, with no header envelope around it, unlike
            // setCenterInpar.
            String data = sm2Encrypt.encrypt(txtData, ref ret);
            return data;
        }

        /// <summary>
        /// 设置入参 中心接口入参格式获取返参oneCodePay
        /// </summary>
        /// <param name="infno"></param>
        /// <param name="joInput"></param>
        public static string setMPCenterInpar(String infno, JObject joInput)
        {
            // The object is rendered as indented text, and the string overload parses it again for
            // signing.
            var txtData = joInput.ToString();
            return setMPCenterInpar(infno, txtData);
        }


        /// <summary>
        /// 设置入参 中心接口入参格式
        /// </summary>
        /// <param name="infno"></param>
        /// <param name="joInput"></param>
        public static string setCenterInpar(String infno, JObject joInput)
        {
            Global.writeLog("setCenterInpar1");
            dynamic json = new JObject();
            json.infno = infno;
            // The msgid follows the same scheme as setCenterInpar_plain and also overwrites
            // Global.curEvt.msgid.
            Global.curEvt.msgid = Global.inf.hospitalNO + DateTime.Now.ToString("yyyyMMddHHmmssffff");
            json.msgid = Global.curEvt.msgid;
            // The area code is copied into Global.pat and then read back, so mdtrtarea_admvs
            // always equals Global.inf.areaCode.
            Global.pat.mdtrtarea_admvs = Global.inf.areaCode;
            json.insuplc_admdvs = Global.pat.insuplc_admdvs;
            json.mdtrtarea_admvs = Global.pat.mdtrtarea_admvs;

            // The receiver system code is chosen only by the patient's work-injury flag.
            if (Global.pat.isWorkInjury)
            {
                json.recer_sys_code = "GGS";
            }
            else
            {
                json.recer_sys_code = "YBXT";
            }
            // Unlike setCenterInpar_plain, several header fields here are fixed literals rather
            // than Global.inf settings: dev_no, signtype, infver, cainfo, serv_code and serv_sign.
            json.dev_no = "2021";
            json.dev_safe_info = Global.inf.dev_safe_info;
           
            json.signtype = "SM2";
            json.infver = "v1.0"; //设置接口版本号
            json.opter_type = Global.user.type;
            json.opter = Global.user.ID;
            json.opter_name = Global.user.name;
            json.inf_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            json.fixmedins_code = Global.inf.hospitalNO;
            json.fixmedins_name = Global.inf.hospitalName;
            json.sign_no = Global.curEvt.signno;
            json.enc_type = "";
            json.cainfo = "";
            json.serv_code = "HH00029";
            json.serv_sign = "YOUR_SERV_SIGN";

            Global.writeLog("setCenterInpar2");
            // A null input becomes an empty string under "input" rather than an object, so the
            // property is always present.
            if (joInput != null)
            {
                json.Add("input", joInput);
            }
            else
            {
                json.Add("input", "");
            }

            Global.writeLog("setCenterInpar3");
            if ("9102".Equals(infno))
            {
                return JsonHelper.toJsonString(json).ToString();//5.2.1医药机构信息获取接口返回值不进行SM2处理
            }
            else
            {
                // toJsonString drops null-valued properties from the wrapped result before it is
                // returned, and it does the same on the 9102 branch.
                var utils = Utils.Wrapper(json);
                Global.writeLog("setCenterInpar4");
                return JsonHelper.toJsonString(utils).ToString();
            }
        }
        //电子处方方式2
        public static string setCenterInparPresCirNew(JObject data)
        {
            Global.writeLog("密钥id："+Global.inf.PresCir.appid);
            Global.writeLog("医保电子处方中心公钥：" + Global.inf.PresCir.publicKey);
            // The timestamp counts milliseconds since the Unix epoch in UTC; one second after the
            // epoch gives "1000". It is also stored as Global.curEvt.msgid.
            string timestamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds).ToString();
            Global.curEvt.msgid = timestamp;
            JObject json = new JObject();
            
            json.Add("appId", Global.inf.PresCir.appid);
            json.Add("version", "1.0.0");
            json.Add("encType", "SM4");
            json.Add("signType", "SM2");
            json.Add("timestamp", timestamp);

            Global.writeLog("加密前入参:" + data.ToString());
           
            
            //加密后json串
            string encData = SM2Crypto.Lib.SMUtil.encrypt(JsonConvert.SerializeObject(data), Global.inf.PresCir.appid, Global.inf.PresCir.secretKey);
            //对原文data进行SM2签名
            JObject jdata = JObject.Parse(JsonConvert.SerializeObject(json));
            jdata.Add("data", data);
            // The signature covers the header fields plus the plain data, not encData. encData and
            // signData are added to json only after signing.
            string signData = SM2Crypto.Lib.SMUtil.sign(jdata, Global.inf.PresCir.secretKey, Global.inf.PresCir.privateKey);
            Global.writeLog("签名结果：\r\n"+signData);

            json.Add("encData", encData);
            json.Add("signData", signData);


            // The body object is built only to be written to the log below; the returned request
            // is json.
            dynamic body = new JObject();
            body.appId = Global.inf.PresCir.appid;
            body.timestamp = timestamp;
            body.encType = "SM4";
            body.signType = "SM2";
            body.signData = jdata.ToString();
            body.encData = data.ToString();
            Global.writeLog(data.ToString());
            Global.writeLog("加密前报文：\r\n" + body.ToString() + "\r\n" + "加密后报文：" + "\r\n" + JsonConvert.SerializeObject(json));
            // The request is returned as indented text.
            return json.ToString();
        }
        /// <summary>
        /// 返回值解析
        /// </summary>
        /// <param name="joRtn"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public static int parseCenterRtnValuePresCir(JObject joRtn, out string errorMsg)
        {
            try
            {
                String errcode = getDestValue(joRtn, "errcode");
                String errorCode = getDestValue(joRtn, "errorCode");
                // The errcode form reads its text from "message", unlike parseCenterRtnValue,
                // which reads "errmsg" for the same code.
                if (errcode != "")
                {
                    errorMsg = getDestValue(joRtn, "message");
                    return -1;
                }
                else if (errorCode != "")
                {
                    errorMsg = getDestValue(joRtn, "errorMessage");
                    return -2;
                }
                else
                {
                    errorMsg = getDestValue(joRtn, "message"); ;
                    // Without either error field, the numeric "code" is returned. A missing or
                    // non-numeric code throws, and the catch block returns -1.
                    return int.Parse(getDestValue(joRtn, "code"));
                }
            }
            catch (Exception e)
            {
                errorMsg = "解析中心返参发生异常：" + e.Message;
                return -1;
            }
        }

        #region 统一支付码平台构建入参
        /// <summary>
        /// 设置入参 统一支付码平台接口入参格式
        /// </summary>
        /// <param name="jsonStr"></param>
        public static string setOneCodePayInpar(string jsonStr)
        {
            // Blank input throws ArgumentException to the caller instead of returning an error
            // code the way the parsers do.
            if (string.IsNullOrWhiteSpace(jsonStr)) throw new ArgumentException("输入的 JSON 字符串不能为空", nameof(jsonStr));

           
            // 获取时间戳
            var timestamp = SignUtils.CurrentTimeStamp(false).ToString();

            //格式化请求数据
            var sortedInput = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(jsonStr), Formatting.None);

            // 对数据进行加密
            var encData = OneCodePayEncryptUtil.encrypt(sortedInput, Global.inf.oneCodePay.businessSystemKey);


            // Only encData and timestamp change from call to call; the other envelope fields are
            // fixed. The envelope is returned as compact text.
            var body = new JObject
            {
                ["reqtType"] = "sys&350000",
                ["encData"] = encData,
                ["orgId"] = "YOUR_ORG_ID",
                ["timestamp"] = timestamp,
                ["version"] = "1.0.0"
            };

            return body.ToString(Formatting.None);
        }

        /// <summary>
        /// 设置入参 中心接口入参格式
        /// </summary>
        /// <param name="joInput"></param>
        public static string setOneCodePayInpar(JObject joInput)
        {
            // The object is rendered as indented text, and the string overload compacts it again
            // before encryption.
            return setOneCodePayInpar(joInput.ToString());
        }

         

        /// <summary>
        /// 返回值解析
        /// </summary>
        /// <param name="joRtn"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public static int parseOneCodePayRtnValue(JObject joRtn, out string errorMsg)
        {
            try
            {

                String type = getDestValue(joRtn, "type");
                String code = getDestValue(joRtn, "code");
                String message = getDestValue(joRtn, "message");
                String encData = getDestValue(joRtn, "data.encData");

                // Only "code" decides the outcome: "0" means success, while anything else,
                // including a missing code, gives -1 with message. On success, errorMsg carries
                // the whole reply text.
                if (code != "0")
                {
                    errorMsg = message;
                    return -1;
                }
                else
                {
                    errorMsg = joRtn.ToString();
                    return 0;
                }
            }
            catch (Exception e)
            {
                errorMsg = "解析中心返参发生异常：" + e.Message;
                return -1;
            }
        }

        #endregion
    }
}
