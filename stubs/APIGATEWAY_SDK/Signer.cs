// Stand-in for an outside API-gateway request-signing SDK (namespace APIGATEWAY_SDK), used for
// the e-prescription centre. Signer.Sign turns an HttpRequest into an HttpWebRequest that carries
//   X-Sdk-Date:    the UTC time, yyyyMMdd'T'HHmmss'Z'
//   Authorization: SDK-HMAC-SHA256 Access=<Key>, SignedHeaders=<names>, Signature=<hex>
// Canonical request (lines joined with "\n"):
//   METHOD                      e.g. POST
//   path                        Uri.AbsolutePath, e.g. /prescir/fixmedins/uploadChk
//   query                       Uri.Query without the leading '?' ("" when none)
//   canonical headers           one "name:value\n" per signed header (so this part ends with "\n")
//   SignedHeaders               the lower-case names, sorted (ordinal), joined with ';'
//   hex(SHA256(UTF-8 body))     lower-case hex; body null counts as ""
// Signed headers: every header of HttpRequest.headers, plus "host" (Uri.Authority: host, and
// ":port" unless the scheme's default) and "x-sdk-date"; names lower-case, values trimmed.
// String to sign: "SDK-HMAC-SHA256\n" + X-Sdk-Date + "\n" + hex(SHA256(UTF-8 canonical request)).
// Signature: lower-case hex of HMAC-SHA256(key = UTF-8(Secret), UTF-8(string to sign)).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace APIGATEWAY_SDK
{
    public class HttpRequest
    {
        public string method;
        public Uri url;
        public WebHeaderCollection headers;
        public string body;

        public HttpRequest(string method = "GET", Uri url = null, WebHeaderCollection headers = null, string body = null)
        {
            this.method = method;
            this.url = url;
            this.headers = headers ?? new WebHeaderCollection();
            this.body = body;
        }
    }

    public class Signer
    {
        public string Key { get; set; }
        public string Secret { get; set; }

        public HttpWebRequest Sign(HttpRequest r)
        {
            string date = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
            SortedDictionary<string, string> signed = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (string name in r.headers.AllKeys)
                signed[name.ToLowerInvariant()] = r.headers[name].Trim();
            signed["host"] = r.url.Authority;
            signed["x-sdk-date"] = date;

            string signedHeaders = string.Join(";", signed.Keys);
            string canonical = string.Join("\n",
                r.method.ToUpperInvariant(),
                r.url.AbsolutePath,
                r.url.Query.TrimStart('?'),
                string.Concat(signed.Select(h => h.Key + ":" + h.Value + "\n")),
                signedHeaders,
                Sha256Hex(r.body ?? ""));
            string toSign = "SDK-HMAC-SHA256\n" + date + "\n" + Sha256Hex(canonical);
            string signature;
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret ?? "")))
                signature = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)));

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(r.url);
            req.Method = r.method;
            foreach (string name in r.headers.AllKeys)
                req.Headers.Add(name, r.headers[name]);
            req.Headers.Add("X-Sdk-Date", date);
            req.Headers.Add("Authorization", "SDK-HMAC-SHA256 Access=" + Key + ", SignedHeaders=" + signedHeaders + ", Signature=" + signature);
            return req;
        }

        private static string Sha256Hex(string s)
        {
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        private static string Hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }
}
