using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordaVik.Common.SMLib
{
    /// <summary>
    /// 签名原文排序：顶层成员按名称（序数）升序，跳过null和空串，写成name=value并以&amp;连接；
    /// 字符串原样写出，其他值（数字、布尔、对象、数组）写成紧凑JSON（成员保持原顺序，非ASCII不转义）
    /// </summary>
    public static class SignUtil
    {
        public static string SortInput(JObject jo)
        {
            StringBuilder sb = new StringBuilder();
            foreach (JProperty p in jo.Properties().OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                if (p.Value.Type == JTokenType.Null || (p.Value.Type == JTokenType.String && (string)p.Value == "")) continue;
                if (sb.Length > 0) sb.Append('&');
                sb.Append(p.Name).Append('=').Append(p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None));
            }
            return sb.ToString();
        }
    }
}
