// Replacement for the one-code-pay service (统一支付码平台) that src/Business/OneCodePay.cs reaches
// through InvokeHelper.invokeOneCodePayService at oneCodePay.url + /cfc/api/…:
//   signedQuery  the signing state of the e-voucher token (ocp_signing, seeded from data/onecodepay.json;
//                an unknown token is "0" not signed)
//   genPayCert   a pay certificate for the cash part, only for a token signed and usable ("1"), kept in
//                ocp_cert; one certificate per institution transaction number (fixmedinsTrnsSn)
// Request {reqtType, encData, orgId, timestamp, version}, encData = SM4/ECB/PKCS7 (key: UTF-8 bytes of
// businessSystemKey in data/keys.json "oneCodePay") of the JSON, upper-case hex. Answer
// {type, code: "0", message, data: {encData}} with the answer encrypted the same way, or
// {type: "error", code: "-1", message}.
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServers
{
    public static class OneCodePayServer
    {
        class Refusal : Exception { public Refusal(string m) : base(m) { } }

        public static void Map(WebApplication app)
        {
            Store.Exec(@"CREATE TABLE IF NOT EXISTS ocp_signing (token TEXT PRIMARY KEY, stas_flag TEXT, pay_chnl_name TEXT, pay_chnl_user_name TEXT, abn_rea TEXT);
CREATE TABLE IF NOT EXISTS ocp_cert (pay_cert TEXT PRIMARY KEY, token TEXT, org_codg TEXT, trns_sn TEXT, amount REAL, opter_id TEXT, dev_id TEXT, created TEXT)");
            foreach (JToken s in JObject.Parse(Store.ReadData("onecodepay.json"))["signings"])
                Store.Exec("INSERT OR IGNORE INTO ocp_signing VALUES ($t, $f, $c, $u, $a)",
                    ("$t", S(s, "token")), ("$f", S(s, "stasFlag")), ("$c", S(s, "payChnlName")), ("$u", S(s, "payChnlUserName")), ("$a", S(s, "abnRea")));
            app.MapPost("/onecodepay/cfc/api/signedQuery", (HttpRequest r) => Handle(r, SignedQuery));
            app.MapPost("/onecodepay/cfc/api/genPayCert", (HttpRequest r) => Handle(r, GenPayCert));
        }

        static async Task<IResult> Handle(HttpRequest r, Func<JObject, JObject> handler)
        {
            byte[] key = Encoding.UTF8.GetBytes((string)GmCrypto.Keys("oneCodePay")["businessSystemKey"]);
            JObject answer;
            try
            {
                JObject req = JObject.Parse(await new StreamReader(r.Body).ReadToEndAsync());
                JObject input;
                try { input = JObject.Parse(GmCrypto.Decrypt(key, S(req, "encData"))); }
                catch (Exception) { throw new Refusal("encData解密失败"); }
                if (S(input, "orgCodg") != (string)JObject.Parse(Store.ReadData("keys.json"))["hospitalNO"]) throw new Refusal("定点医药机构编号(orgCodg)无效");
                if (S(input, "token") == "") throw new Refusal("缺少电子凭证令牌(token)");
                string text = handler(input).ToString(Formatting.None);
                answer = new JObject { ["type"] = "success", ["code"] = "0", ["message"] = "成功", ["data"] = new JObject { ["encData"] = GmCrypto.Encrypt(key, text) } };
            }
            catch (Exception ex)
            {
                answer = new JObject { ["type"] = "error", ["code"] = "-1", ["message"] = ex is Refusal ? ex.Message : "一码付服务异常：" + ex.Message };
            }
            return Results.Content(answer.ToString(Formatting.None), "application/json; charset=utf-8");
        }

        static string S(JToken t, string path) => t?.SelectToken(path)?.ToString() ?? "";

        static Dictionary<string, object> Signing(string token) =>
            Store.Query("SELECT * FROM ocp_signing WHERE token=$t", ("$t", token)).FirstOrDefault();

        static JObject SignedQuery(JObject input)
        {
            var s = Signing(S(input, "token"));
            if (s == null) return new JObject { ["stasFlag"] = "0", ["abnRea"] = "该电子凭证未签约一码付" };
            return new JObject
            {
                ["stasFlag"] = (string)s["stas_flag"], ["abnRea"] = (string)s["abn_rea"],
                ["payChnlUserName"] = (string)s["pay_chnl_user_name"], ["payChnlName"] = (string)s["pay_chnl_name"],
            };
        }

        static JObject GenPayCert(JObject input)
        {
            var s = Signing(S(input, "token"));
            if (s == null || (string)s["stas_flag"] != "1") throw new Refusal("该电子凭证未签约或签约不可用，不能生成付款凭据");
            if (!decimal.TryParse(S(input, "ownPaySetlAmt"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amt) || amt <= 0)
                throw new Refusal("现金支付金额(ownPaySetlAmt)无效：" + S(input, "ownPaySetlAmt"));
            string sn = S(input, "fixmedinsTrnsSn");
            if (sn == "") throw new Refusal("缺少定点医药机构交易流水号(fixmedinsTrnsSn)");
            if (Store.Query("SELECT 1 FROM ocp_cert WHERE org_codg=$o AND trns_sn=$s", ("$o", S(input, "orgCodg")), ("$s", sn)).Count > 0)
                throw new Refusal("交易流水号" + sn + "已生成过付款凭据");
            int n = Store.Query("SELECT pay_cert FROM ocp_cert").Count + 1;
            string cert = ((string)s["pay_chnl_name"] == "支付宝" ? "28" : "13") + DateTime.Now.ToString("yyMMddHHmmss") + n.ToString("D4");
            Store.Exec("INSERT INTO ocp_cert VALUES ($c, $t, $o, $s, $a, $u, $d, $n)", ("$c", cert), ("$t", S(input, "token")), ("$o", S(input, "orgCodg")),
                ("$s", sn), ("$a", amt), ("$u", S(input, "opterId")), ("$d", S(input, "devId")), ("$n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            return new JObject { ["payCert"] = cert, ["payChnlName"] = (string)s["pay_chnl_name"], ["payChnlUserName"] = (string)s["pay_chnl_user_name"] };
        }
    }
}
