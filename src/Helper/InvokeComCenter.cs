/*
 * Forwards one card-reader request to a local HTTP middleware and logs it. Business wraps the code
 * and the parsed input into one JSON body, posts it with InvokeRestCenter.post, and accepts the
 * reply only if it parses as a JSON object.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using DordaVik.Common;
using DordaVik.Variables;

namespace DordaVik.Helper
{
    /// <summary>
    /// 调用本机读卡通讯中间件：POST {"method":交易编号,"input":入参JSON} 到 INSUConfigure.ini [CardReader] url；
    /// 成功返回0，output为中间件返回的JSON；失败返回-1，output为错误信息
    /// </summary>
    public class InvokeComCenter
    {
        public int Business(string code, ref string input, ref string output)
        {
            try
            {
                // Read from the ini file on every call, so a changed URL applies to the next
                // request.
                string url = new IniFile(Global.curEvt.path + "\\INSUConfigure.ini").ReadValue("CardReader", "url");
                JObject jo = new JObject();
                jo.Add("method", code);
                jo.Add("input", JToken.Parse(input));
                string contentType;
                string text = Encoding.UTF8.GetString(InvokeRestCenter.post(url, jo.ToString(), out contentType));
                // Parsed only as a check: a reply that is not a JSON object throws and turns into
                // -1.
                JObject.Parse(text);
                output = text;
                return 0;
            }
            catch (Exception ex)
            {
                output = "调用读卡中间件异常：" + ex.Message;
                return -1;
            }
            finally
            {
                // Runs on both paths, logging the input with either the reply or the error text.
                Global.writeLog("读卡中间件" + code, input, output);
            }
        }
    }
}
