// Stand-in for the card-reader communication middleware on the workstation (a device): the library
// POSTs {method, input} to INSUConfigure.ini [CardReader] url (src/Helper/InvokeComCenter.cs) and
// reads the answer as src/Business/STA.cs, CardReaders/CardReader.cs and CardReaders/SFZReader.cs do.
// The card in the reader (and the person's e-voucher and ID card) is described by data/card.json.
//   1401  read the social-security card: code "1", data with insuplcAdmdvs, mdtrtCertType "03", mdtrtCertNo = cardNo
//   1402  read the ID card as visit certificate: code "1", mdtrtCertType "02", mdtrtCertNo = certNo
//   1403  read the e-voucher: code "0", insuplcAdmdvs empty; insuOrg, idType, ecToken, userName, idNo
//   1002  PIN check: input.ciphertext = Base64(IV || SM4-CBC-PKCS7(PIN)) under card.json pinKey; code "0" or "-1"
//   SFZ   read the ID card: code "0", data certNo, psnName, gend, naty, brdy, addr
// Any failure (no card, unknown method, wrong person): code "-1" and message.
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace StubServers
{
    public static class CardMiddleware
    {
        public static void Map(WebApplication app)
        {
            app.MapPost("/card", async (HttpRequest request) =>
            {
                JsonObject answer;
                try
                {
                    JsonObject req = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()).AsObject();
                    answer = Answer((string)req["method"] ?? "", req["input"] as JsonObject ?? new JsonObject());
                }
                catch (Exception ex)
                {
                    answer = Fail("读卡中间件处理异常：" + ex.Message);
                }
                return Results.Text(answer.ToJsonString(), "application/json");
            });
        }

        private static JsonObject Answer(string method, JsonObject input)
        {
            JsonObject card = JsonNode.Parse(Store.ReadData("card.json")).AsObject();
            string S(string k) => (string)card[k] ?? "";
            if (card["inReader"]?.GetValue<bool>() != true) return Fail("读卡器中无卡");
            switch (method)
            {
                case "1401":
                case "1402":
                    bool social = method == "1401";
                    return Ok("1", "读卡成功", new JsonObject
                    {
                        ["cardNo"] = social ? S("cardNo") : "",
                        ["cardSn"] = social ? S("cardSn") : "",
                        ["certNo"] = S("certNo"),
                        ["psnCertType"] = S("psnCertType"),
                        ["psnName"] = S("psnName"),
                        ["insuplcAdmdvs"] = S("insuplcAdmdvs"),
                        ["mdtrtCertType"] = social ? "03" : "02",
                        ["mdtrtCertNo"] = social ? S("cardNo") : S("certNo"),
                    });
                case "1403":
                    return Ok("0", "读取电子凭证成功", new JsonObject
                    {
                        ["insuplcAdmdvs"] = "",
                        ["insuOrg"] = S("insuplcAdmdvs"),
                        ["idType"] = S("psnCertType"),
                        ["idNo"] = S("certNo"),
                        ["userName"] = S("psnName"),
                        ["ecToken"] = S("ecToken"),
                        ["mdtrtCertType"] = "01",
                        ["mdtrtCertNo"] = S("ecToken"),
                    });
                case "SFZ":
                    return Ok("0", "读身份证成功", new JsonObject
                    {
                        ["certNo"] = S("certNo"),
                        ["psnName"] = S("psnName"),
                        ["gend"] = S("gend"),
                        ["naty"] = S("naty"),
                        ["brdy"] = S("brdy"),
                        ["addr"] = S("addr"),
                    });
                case "1002":
                    string psnNo = (string)input["psn_no"] ?? "", certNo = (string)input["certno"] ?? "";
                    if (psnNo != S("psnNo") && certNo != S("certNo")) return Fail("读卡器中的卡不属于该参保人");
                    byte[] all = Convert.FromBase64String((string)input["ciphertext"] ?? "");
                    var cipher = CipherUtilities.GetCipher("SM4/CBC/PKCS7Padding");
                    cipher.Init(false, new ParametersWithIV(ParameterUtilities.CreateKeyParameter("SM4", Encoding.UTF8.GetBytes(S("pinKey"))), all, 0, 16));
                    string pin = Encoding.UTF8.GetString(cipher.DoFinal(all, 16, all.Length - 16));
                    return pin == S("pin") ? Ok("0", "密码校验通过", null) : Fail("密码错误");
                default:
                    return Fail("不支持的方法：" + method);
            }
        }

        private static JsonObject Ok(string code, string message, JsonObject data) =>
            new JsonObject { ["code"] = code, ["message"] = message, ["data"] = data };

        private static JsonObject Fail(string message) =>
            new JsonObject { ["code"] = "-1", ["message"] = message };
    }
}
