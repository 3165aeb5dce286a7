/*
 * Reads an ID card through the communication middleware's SFZ business, then checks the status in
 * the returned JSON and returns 0 or -1.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;

namespace DordaVik.CardReaders
{
    /// <summary>
    /// 通过读卡通讯中间件读身份证（方法SFZ）；成功返回0，OutBuff为中间件返回的JSON（data.certNo、psnName、gend、naty、brdy、addr）；
    /// 失败返回-1，OutBuff为错误信息
    /// </summary>
    public class SFZReader
    {
        public int ReadSFZ(out string OutBuff)
        {
            OutBuff = "";
            string input = "{}";
            // If the middleware call itself fails, OutBuff is returned as the middleware left it.
            // Only a failure found in the parsed reply replaces OutBuff with the message.
            if (new InvokeComCenter().Business("SFZ", ref input, ref OutBuff) != 0)
            {
                return -1;
            }
            string errMsg;
            if (JsonHelper.parseComRtnValue(JObject.Parse(OutBuff), out errMsg) != 0)
            {
                OutBuff = errMsg;
                return -1;
            }
            return 0;
        }
    }
}
