// Replacement for the e-prescription circulation centre (医保电子处方中心) that
// src/Helper/InvokeHelper.invokeCenterServicePresCir reaches at PresCir.url + /fixmedins/…
// 1. API-gateway signature (stubs/APIGATEWAY_SDK Signer): Authorization "SDK-HMAC-SHA256 Access=,
//    SignedHeaders=, Signature=" recomputed with presCir secretKey; Access must be the key the hospital
//    was given (keys.json presCir.hospitalPrivateKey). A bad one: {errcode: "APIGW.0301", message}.
// 2. Body {appId, version, encType, signType, timestamp, encData, signData} (JsonHelper.setCenterInparPresCirNew):
//    encData decrypted (SMUtil scheme, GmCrypto.MessageKey), signature over the body without
//    encData/signData plus "data" checked with the hospital's public key.
// 3. Answer {code: 0, message, appId, version, encType, signType, timestamp, encData, signData}, signed the
//    same way with the centre's private key; a refusal is {errcode, message}. Prescriptions in prescir_rx.
// Business data (fields named as the national interface; fixmedinsCode on top or in mdtrtinfo):
//   7101 uploadChk      {hospRxno, mdtrtinfo:{psnNo, patnName, certno, mdtrtId, …}, diseinfo[], rxdrugdetail:[{medListCodg,
//                       drugGenname, drugCnt, drugSumamt, …}]} -> {hiRxno, rxTraceCode, rxStasCodg "0"}
//   7102 rxFixmedinsSign {hiRxno, rxTraceCode, originalValue, originalRxFile} -> {rxFile, signDigest (SM3 of
//                       originalValue), signCertSn, signCertDn}; state "S"
//   7103 rxFileUpld     {hiRxno, rxTraceCode, rxFile, signDigest} -> state "1" 有效
//   7104 rxUndo         {hiRxno, undoRea} -> state "4" 已撤销 (not once settled)
//   7105 hospRxDetlQuery {hiRxno | hospRxno} -> the prescription with its states
//   7106 rxChkInfoQuery / 7108 rxChkInfoCallback {hiRxno, rxChkStasCodg "1" pass / "2" reject, rxChkOpnn, pharName}
//   7107 rxSetlInfoQuery / 7109 rxSetlInfoCallback {hiRxno, setlId, setlTime}: only a valid, passed prescription;
//                       state "2" 已结算
//   7112 circDrugQuery  {medListCodg?} -> drugList of the institution's valid/settled prescriptions
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Utilities.Encoders;

namespace StubServers
{
    public static class PresCirCenter
    {
        class Refusal : Exception { public Refusal(string m) : base(m) { } }

        static readonly Dictionary<string, string> StasNames = new()
        {
            ["0"] = "预核验通过", ["S"] = "已签名", ["1"] = "有效", ["2"] = "已结算", ["4"] = "已撤销",
        };

        public static void Map(WebApplication app)
        {
            Store.Exec(@"CREATE TABLE IF NOT EXISTS prescir_rx (hi_rxno TEXT PRIMARY KEY, rx_trace_code TEXT, fixmedins_code TEXT, hosp_rxno TEXT,
  psn_no TEXT, patn_name TEXT, mdtrt_id TEXT, stas TEXT, sign_digest TEXT, rx_file TEXT, chk_stas TEXT DEFAULT '0', chk_opnn TEXT,
  chk_time TEXT, phar_name TEXT, setl_id TEXT, setl_time TEXT, undo_rea TEXT, undo_time TEXT, detail TEXT, created TEXT)");
            var handlers = new Dictionary<string, Func<JObject, JObject>>
            {
                ["uploadChk"] = UploadChk, ["rxFixmedinsSign"] = Sign, ["rxFileUpld"] = FileUpload, ["rxUndo"] = Undo,
                ["hospRxDetlQuery"] = Detail, ["rxChkInfoQuery"] = ChkInfo, ["rxSetlInfoQuery"] = SetlInfo,
                ["rxChkInfoCallback"] = ChkCallback, ["rxSetlInfoCallback"] = SetlCallback, ["circDrugQuery"] = CircDrugs,
            };
            app.MapPost("/prescir/fixmedins/{name}", async (HttpRequest r, string name) =>
            {
                JObject k = GmCrypto.Keys("presCir");
                string appId = (string)k["appId"], secret = (string)k["secretKey"];
                string body = await new StreamReader(r.Body).ReadToEndAsync();
                if (!GatewaySigned(r, body, (string)k["hospitalPrivateKey"], secret))
                    return Results.Content(new JObject { ["errcode"] = "APIGW.0301", ["message"] = "API网关签名校验失败" }.ToString(Formatting.None),
                        "application/json; charset=utf-8");
                JObject answer;
                try
                {
                    if (!handlers.TryGetValue(name, out var handler)) throw new Refusal("电子处方中心不支持的接口：" + name);
                    JObject req = JObject.Parse(body);
                    if ((string)req["appId"] != appId) throw new Refusal("appId无效");
                    string text;
                    try { text = GmCrypto.Decrypt(GmCrypto.MessageKey(appId, secret), (string)req["encData"] ?? ""); }
                    catch (Exception) { throw new Refusal("encData解密失败"); }
                    JObject plain = (JObject)req.DeepClone();
                    plain.Remove("encData");
                    plain.Remove("signData");
                    // the caller's data may hold doubles or decimals; either reading of the text is accepted
                    bool ok = new[] { JToken.Parse(text), GmCrypto.Parse(text, true) }.Any(d =>
                    {
                        plain["data"] = d;
                        return GmCrypto.Verify(plain, secret, (string)k["hospitalPublicKey"], (string)req["signData"] ?? "");
                    });
                    if (!ok) throw new Refusal("验签失败");
                    if (plain["data"] is not JObject input) throw new Refusal("业务数据data应为对象");
                    string code = S(input, "fixmedinsCode") != "" ? S(input, "fixmedinsCode") : S(input, "mdtrtinfo.fixmedinsCode");
                    if (code != (string)JObject.Parse(Store.ReadData("keys.json"))["hospitalNO"]) throw new Refusal("定点医药机构编号(fixmedinsCode)无效：" + code);
                    input["fixmedinsCode"] = code;
                    string result = handler(input).ToString(Formatting.None);
                    answer = new JObject
                    {
                        ["code"] = 0, ["message"] = "成功", ["appId"] = appId, ["version"] = "1.0.0", ["encType"] = "SM4", ["signType"] = "SM2",
                        ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                    };
                    JObject signed = (JObject)answer.DeepClone();
                    signed["data"] = GmCrypto.Parse(result, true);
                    answer["encData"] = GmCrypto.Encrypt(GmCrypto.MessageKey(appId, secret), result);
                    answer["signData"] = GmCrypto.Sign(signed, secret, (string)k["centerPrivateKey"]);
                }
                catch (Exception ex)
                {
                    answer = new JObject { ["errcode"] = "-1", ["message"] = ex is Refusal ? ex.Message : "电子处方中心异常：" + ex.Message };
                }
                return Results.Content(answer.ToString(Formatting.None), "application/json; charset=utf-8");
            });
        }

        /// <summary>Recomputes the API-gateway signature (canonical request as in stubs/APIGATEWAY_SDK/Signer.cs).</summary>
        static bool GatewaySigned(HttpRequest r, string body, string access, string secret)
        {
            var m = Regex.Match(r.Headers.Authorization.ToString(), @"^SDK-HMAC-SHA256 Access=([^,]*), SignedHeaders=([^,]*), Signature=([0-9a-f]+)$");
            if (!m.Success || m.Groups[1].Value != access) return false;
            string[] names = m.Groups[2].Value.Split(';');
            if (!names.Contains("host") || !names.Contains("x-sdk-date")) return false;
            string headers = string.Concat(names.Select(n => n + ":" + r.Headers[n].ToString().Trim() + "\n"));
            string canonical = string.Join("\n", r.Method.ToUpperInvariant(), r.PathBase + r.Path, r.QueryString.Value?.TrimStart('?') ?? "",
                headers, m.Groups[2].Value, Sha256Hex(body));
            string toSign = "SDK-HMAC-SHA256\n" + r.Headers["X-Sdk-Date"] + "\n" + Sha256Hex(canonical);
            string sig = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(toSign))).ToLowerInvariant();
            return sig == m.Groups[3].Value;
        }

        static string Sha256Hex(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
        static string S(JToken t, string path) => t?.SelectToken(path)?.ToString() ?? "";
        static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        static string Required(JObject o, string name) => S(o, name) != "" ? S(o, name) : throw new Refusal("缺少" + name);

        static Dictionary<string, object> Rx(JObject input)
        {
            var rows = S(input, "hiRxno") != ""
                ? Store.Query("SELECT * FROM prescir_rx WHERE hi_rxno=$n AND fixmedins_code=$c", ("$n", S(input, "hiRxno")), ("$c", S(input, "fixmedinsCode")))
                : Store.Query("SELECT * FROM prescir_rx WHERE hosp_rxno=$n AND fixmedins_code=$c ORDER BY created DESC", ("$n", Required(input, "hospRxno")), ("$c", S(input, "fixmedinsCode")));
            if (rows.Count == 0) throw new Refusal("电子处方不存在：" + S(input, "hiRxno") + S(input, "hospRxno"));
            if (S(input, "rxTraceCode") != "" && S(input, "rxTraceCode") != (string)rows[0]["rx_trace_code"]) throw new Refusal("处方追溯码(rxTraceCode)与处方不符");
            return rows[0];
        }

        static void Expect(Dictionary<string, object> rx, params string[] states)
        {
            string s = (string)rx["stas"];
            if (!states.Contains(s)) throw new Refusal("处方" + rx["hi_rxno"] + "状态为" + StasNames[s] + "，不能办理此业务");
        }

        static void Set(string hiRxno, params (string, object)[] cols) =>
            Store.Exec("UPDATE prescir_rx SET " + string.Join(", ", cols.Select(c => c.Item1.TrimStart('$') + "=" + c.Item1)) + " WHERE hi_rxno=$hi_rxno",
                cols.Append(("$hi_rxno", hiRxno)).ToArray());

        static JObject State(Dictionary<string, object> rx) => new JObject
        {
            ["hiRxno"] = (string)rx["hi_rxno"], ["hospRxno"] = (string)rx["hosp_rxno"], ["rxTraceCode"] = (string)rx["rx_trace_code"],
            ["rxStasCodg"] = (string)rx["stas"], ["rxStasName"] = StasNames[(string)rx["stas"]],
        };

        static JObject UploadChk(JObject input)
        {
            string hospRxno = Required(input, "hospRxno");
            if (input["rxdrugdetail"] is not JArray drugs || drugs.Count == 0) throw new Refusal("处方药品明细(rxdrugdetail)为空");
            foreach (JToken d in drugs)
                if (S(d, "medListCodg") == "" || !decimal.TryParse(S(d, "drugCnt"), out decimal cnt) || cnt <= 0)
                    throw new Refusal("处方药品明细须有医保药品编码(medListCodg)和大于0的数量(drugCnt)");
            if (Store.Query("SELECT 1 FROM prescir_rx WHERE hosp_rxno=$n AND fixmedins_code=$c AND stas<>'4'", ("$n", hospRxno), ("$c", S(input, "fixmedinsCode"))).Count > 0)
                throw new Refusal("院内处方" + hospRxno + "已上传且未撤销");
            int n = Store.Query("SELECT hi_rxno FROM prescir_rx").Count + 1;
            string hiRxno = "HIRX" + DateTime.Now.ToString("yyyyMMdd") + n.ToString("D6");
            Store.Exec(@"INSERT INTO prescir_rx (hi_rxno, rx_trace_code, fixmedins_code, hosp_rxno, psn_no, patn_name, mdtrt_id, stas, detail, created)
  VALUES ($h, $t, $c, $r, $p, $n, $m, '0', $d, $now)", ("$h", hiRxno), ("$t", Guid.NewGuid().ToString("N").ToUpper()), ("$c", S(input, "fixmedinsCode")),
                ("$r", hospRxno), ("$p", S(input, "mdtrtinfo.psnNo")), ("$n", S(input, "mdtrtinfo.patnName")), ("$m", S(input, "mdtrtinfo.mdtrtId")),
                ("$d", input.ToString(Formatting.None)), ("$now", Now()));
            return State(Rx(new JObject { ["hiRxno"] = hiRxno, ["fixmedinsCode"] = S(input, "fixmedinsCode") }));
        }

        static JObject Sign(JObject input)
        {
            var rx = Rx(input);
            Expect(rx, "0");
            byte[] orig = Encoding.UTF8.GetBytes(Required(input, "originalValue")), digest = new byte[32];
            var sm3 = new SM3Digest();
            sm3.BlockUpdate(orig, 0, orig.Length);
            sm3.DoFinal(digest, 0);
            string signDigest = Hex.ToHexString(digest).ToUpper(), rxFile = S(input, "originalRxFile") != "" ? S(input, "originalRxFile") : Convert.ToBase64String(orig);
            Set((string)rx["hi_rxno"], ("$stas", "S"), ("$sign_digest", signDigest), ("$rx_file", rxFile));
            JObject a = State(Rx(input));
            a["rxFile"] = rxFile;
            a["signDigest"] = signDigest;
            a["signCertSn"] = "YBCERT" + ((string)rx["hi_rxno"]).Substring(4);
            a["signCertDn"] = "CN=" + rx["fixmedins_code"] + ",O=医保电子处方中心";
            return a;
        }

        static JObject FileUpload(JObject input)
        {
            var rx = Rx(input);
            Expect(rx, "S");
            if (Required(input, "signDigest") != (string)rx["sign_digest"]) throw new Refusal("签名摘要(signDigest)与处方签名不符");
            if (Required(input, "rxFile") != (string)rx["rx_file"]) throw new Refusal("处方文件(rxFile)与签名文件不符");
            Set((string)rx["hi_rxno"], ("$stas", "1"));
            return State(Rx(input));
        }

        static JObject Undo(JObject input)
        {
            var rx = Rx(input);
            Expect(rx, "0", "S", "1");
            Set((string)rx["hi_rxno"], ("$stas", "4"), ("$undo_rea", Required(input, "undoRea")), ("$undo_time", Now()));
            return State(Rx(input));
        }

        static JObject Detail(JObject input)
        {
            var rx = Rx(input);
            JObject a = State(rx), d = JObject.Parse((string)rx["detail"]);
            foreach (string part in new[] { "mdtrtinfo", "diseinfo", "rxdrugdetail" }) a[part] = d[part];
            a["rxChkStasCodg"] = (string)rx["chk_stas"];
            a["undoRea"] = (string)rx["undo_rea"] ?? "";
            return a;
        }

        static JObject ChkInfo(JObject input)
        {
            var rx = Rx(input);
            JObject a = State(rx);
            a["rxChkStasCodg"] = (string)rx["chk_stas"];
            a["rxChkStasName"] = (string)rx["chk_stas"] == "1" ? "审核通过" : (string)rx["chk_stas"] == "2" ? "审核不通过" : "未审核";
            a["rxChkOpnn"] = (string)rx["chk_opnn"] ?? "";
            a["rxChkTime"] = (string)rx["chk_time"] ?? "";
            a["pharName"] = (string)rx["phar_name"] ?? "";
            return a;
        }

        static JObject SetlInfo(JObject input)
        {
            var rx = Rx(input);
            JObject a = State(rx);
            decimal sum = 0;
            foreach (JToken d in JObject.Parse((string)rx["detail"])["rxdrugdetail"])
                sum += decimal.TryParse(S(d, "drugSumamt"), out decimal v) ? v : 0;
            a["setlStas"] = rx["setl_id"] == null ? "0" : "1";
            a["setlId"] = (string)rx["setl_id"] ?? "";
            a["setlTime"] = (string)rx["setl_time"] ?? "";
            a["medfeeSumamt"] = sum;
            return a;
        }

        static JObject ChkCallback(JObject input)
        {
            var rx = Rx(input);
            Expect(rx, "1");
            string stas = Required(input, "rxChkStasCodg");
            if (stas != "1" && stas != "2") throw new Refusal("审方结果(rxChkStasCodg)应为1通过或2不通过");
            Set((string)rx["hi_rxno"], ("$chk_stas", stas), ("$chk_opnn", S(input, "rxChkOpnn")),
                ("$chk_time", S(input, "rxChkTime") != "" ? S(input, "rxChkTime") : Now()), ("$phar_name", S(input, "pharName")));
            return ChkInfo(input);
        }

        static JObject SetlCallback(JObject input)
        {
            var rx = Rx(input);
            Expect(rx, "1");
            if ((string)rx["chk_stas"] != "1") throw new Refusal("处方未通过审方，不能回写结算信息");
            Set((string)rx["hi_rxno"], ("$stas", "2"), ("$setl_id", Required(input, "setlId")),
                ("$setl_time", S(input, "setlTime") != "" ? S(input, "setlTime") : Now()));
            return SetlInfo(input);
        }

        static JObject CircDrugs(JObject input)
        {
            var drugs = new Dictionary<string, JObject>();
            foreach (var rx in Store.Query("SELECT detail FROM prescir_rx WHERE fixmedins_code=$c AND stas IN ('1','2') ORDER BY hi_rxno", ("$c", S(input, "fixmedinsCode"))))
                foreach (JToken d in JObject.Parse((string)rx["detail"])["rxdrugdetail"])
                {
                    string code = S(d, "medListCodg");
                    if (S(input, "medListCodg") != "" && code != S(input, "medListCodg")) continue;
                    if (!drugs.TryGetValue(code, out JObject g))
                        drugs[code] = g = new JObject { ["medListCodg"] = code, ["drugGenname"] = S(d, "drugGenname"), ["rxCnt"] = 0, ["drugCnt"] = 0m };
                    g["rxCnt"] = (int)g["rxCnt"] + 1;
                    g["drugCnt"] = (decimal)g["drugCnt"] + (decimal.TryParse(S(d, "drugCnt"), out decimal c) ? c : 0);
                }
            return new JObject { ["drugList"] = new JArray(drugs.Values) };
        }
    }
}
