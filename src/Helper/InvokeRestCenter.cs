/*
 * Talks to the insurance center over HTTP POST through the shared post helper, which
 * InvokeComCenter also uses. Init only checks that the center URL is set. Business requires a JSON
 * object reply. DownloadFile treats a JSON reply as an error and any other body as the file to
 * save.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using DordaVik.Variables;

namespace DordaVik.Helper
{
    /// <summary>
    /// 以HTTP POST（JSON）调用医保中心Global.curEvt.URL；失败时出参仍为JSON {"infcode":-1,"err_msg":...}
    /// </summary>
    public class InvokeRestCenter : IInvokeCenter
    {
        public int Init(ref string pErrMsg)
        {
            if (string.IsNullOrEmpty(Global.curEvt.URL))
            {
                pErrMsg = "医保中心地址未设置";
                return -1;
            }
            return 0;
        }

        public int Business(string data, ref string pOutput, ref string pErrMsg)
        {
            try
            {
                string contentType;
                string text = Encoding.UTF8.GetString(post(Global.curEvt.URL, data, out contentType));
                // Parse is a check only; a reply that is not a JSON object throws into the catch
                // below.
                JObject.Parse(text);
                pOutput = text;
                return 0;
            }
            catch (Exception ex)
            {
                pErrMsg = "调用医保中心异常：" + ex.Message;
                // pOutput gets an error object too, so callers that parse the output see infcode
                // -1 instead of failing to parse.
                JObject jo = new JObject();
                jo.Add("infcode", -1);
                jo.Add("err_msg", pErrMsg);
                pOutput = jo.ToString();
                return -1;
            }
        }

        /// <summary>
        /// 9102文件下载：中心返回文件内容（出错时返回JSON），保存到 path\Download\文件名，出参{"filePath":...}；失败时出参为错误信息
        /// </summary>
        public int DownloadFile(string data, ref string pOutput)
        {
            try
            {
                string contentType;
                byte[] body = post(Global.curEvt.URL, data, out contentType);
                // A JSON content type means the center reported an error, and its err_msg becomes
                // the output.
                if (contentType != null && contentType.Contains("json"))
                {
                    JObject joErr = JObject.Parse(Encoding.UTF8.GetString(body));
                    pOutput = JsonHelper.getDestValue(joErr, "err_msg");
                    return -1;
                }
                // The file name comes from the request at input.fsDownloadIn.filename, not from
                // the reply.
                string fileName = JsonHelper.getDestValue(JObject.Parse(data), "input.fsDownloadIn.filename");
                string dir = Global.curEvt.path + "\\Download";
                // CreateDirectory does nothing if the folder exists, and WriteAllBytes then
                // replaces any file with the same name.
                Directory.CreateDirectory(dir);
                string filePath = dir + "\\" + fileName;
                File.WriteAllBytes(filePath, body);
                JObject jo = new JObject();
                jo.Add("filePath", filePath);
                pOutput = jo.ToString();
                return 0;
            }
            catch (Exception ex)
            {
                // Here pOutput holds plain text, unlike Business, which wraps its errors in JSON.
                pOutput = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// POST JSON，返回应答内容
        /// </summary>
        internal static byte[] post(string url, string data, out string contentType)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            request.Method = "POST";
            request.ContentType = "application/json;charset=utf-8";
            // The body is written and its stream closed before GetResponse sends the request.
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            // GetResponse throws WebException on error statuses, so callers catch those as
            // exceptions; the whole body is buffered in memory.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (MemoryStream ms = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(ms);
                contentType = response.ContentType;
                return ms.ToArray();
            }
        }
    }
}
