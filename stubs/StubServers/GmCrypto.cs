// The SM2/SM3/SM4 side of the mobile-pay, e-prescription and one-code-pay replacements, mirroring what
// the library does (src/Common/EncryptHelper.cs, src/Common/SMLib/SignUtil.cs, stubs/SM2Crypto):
//  - SM4/ECB/PKCS7, cipher text as upper-case hex; the message key is the first 16 bytes of
//    SM3(UTF-8(appId + secretKey)), the one-code-pay key the UTF-8 bytes of businessSystemKey;
//  - signature: SM3withSM2 (default user id), DER (r,s) in Base64, over
//    UTF-8(SortInput(message without encData/signData, with the plain "data") + "&key=" + secretKey);
//  - keys in data/keys.json, hex (private d; public 04||X||Y).
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;

namespace StubServers
{
    public static class GmCrypto
    {
        static readonly ECDomainParameters Curve = Domain();

        static ECDomainParameters Domain()
        {
            var x9 = GMNamedCurves.GetByName("sm2p256v1");
            return new ECDomainParameters(x9.Curve, x9.G, x9.N, x9.H);
        }

        /// <summary>The shared secrets of one service in data/keys.json.</summary>
        public static JObject Keys(string service) => (JObject)JObject.Parse(Store.ReadData("keys.json"))[service];

        public static byte[] MessageKey(string appId, string secretKey)
        {
            byte[] seed = Encoding.UTF8.GetBytes(appId + secretKey), sm3 = new byte[32];
            var d = new SM3Digest();
            d.BlockUpdate(seed, 0, seed.Length);
            d.DoFinal(sm3, 0);
            return sm3.Take(16).ToArray();
        }

        public static string Encrypt(byte[] key, string text) => Hex.ToHexString(Sm4(true, key, Encoding.UTF8.GetBytes(text))).ToUpper();

        public static string Decrypt(byte[] key, string hex) => Encoding.UTF8.GetString(Sm4(false, key, Hex.Decode(hex)));

        static byte[] Sm4(bool enc, byte[] key, byte[] data)
        {
            var c = CipherUtilities.GetCipher("SM4/ECB/PKCS7Padding");
            c.Init(enc, ParameterUtilities.CreateKeyParameter("SM4", key));
            return c.DoFinal(data);
        }

        /// <summary>Top-level members by name (ordinal), null and "" left out, name=value joined by '&amp;'; non-strings as compact JSON.</summary>
        public static string SortInput(JObject jo) => string.Join("&", jo.Properties()
            .Where(p => p.Value.Type != JTokenType.Null && !(p.Value.Type == JTokenType.String && (string)p.Value == ""))
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p => p.Name + "=" + (p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None))));

        public static string Sign(JObject plain, string secretKey, string privateKeyHex)
        {
            byte[] text = Encoding.UTF8.GetBytes(SortInput(plain) + "&key=" + secretKey);
            var s = new SM2Signer();
            s.Init(true, new ParametersWithRandom(new ECPrivateKeyParameters(new BigInteger(privateKeyHex, 16), Curve), new SecureRandom()));
            s.BlockUpdate(text, 0, text.Length);
            return Convert.ToBase64String(s.GenerateSignature());
        }

        public static bool Verify(JObject plain, string secretKey, string publicKeyHex, string signData)
        {
            try
            {
                byte[] text = Encoding.UTF8.GetBytes(SortInput(plain) + "&key=" + secretKey);
                var s = new SM2Signer();
                s.Init(false, new ECPublicKeyParameters(Curve.Curve.DecodePoint(Hex.Decode(publicKeyHex)), Curve));
                s.BlockUpdate(text, 0, text.Length);
                return s.VerifySignature(Convert.FromBase64String(signData));
            }
            catch (Exception) { return false; }
        }

        /// <summary>JSON text read the way the library reads it back (decimals kept as written; dates parsed or not as asked).</summary>
        public static JToken Parse(string text, bool dates) => JToken.ReadFrom(new JsonTextReader(new StringReader(text))
        {
            FloatParseHandling = FloatParseHandling.Decimal,
            DateParseHandling = dates ? DateParseHandling.DateTime : DateParseHandling.None,
        });
    }
}
