// Stand-in for an outside SM (GuoMi) crypto helper library (SM2Crypto.Lib.SMUtil) that builds the
// encrypted and signed parts of an e-prescription message. Scheme (the e-prescription stub server
// mirrors it):
//  - SM4 key: the first 16 bytes of SM3(UTF-8(appId + secretKey)).
//  - encrypt: SM4/ECB/PKCS7 of the UTF-8 text, answered as upper-case hex.
//  - sign: SM3withSM2 (default user id "1234567812345678", signature DER-encoded (r,s), answered
//    in Base64) over UTF-8(SortedText(jdata) + "&key=" + secretKey).
//    SortedText: the top-level members ordered by name (ordinal), leaving out null values and empty
//    strings, each written name=value and joined with '&'; a string is written as is, any other
//    value (number, bool, object, array) as its compact JSON text (Newtonsoft: members in their own
//    order, non-ASCII characters not escaped, numbers as written).
//  - keys are hex strings: private key = the 32-byte scalar d; public key = the uncompressed point
//    04||X||Y on the curve sm2p256v1.
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;

namespace SM2Crypto.Lib
{
    public static class SMUtil
    {
        public static string encrypt(string json, string appId, string secretKey)
        {
            byte[] sm3 = new byte[32];
            SM3Digest digest = new SM3Digest();
            byte[] seed = Encoding.UTF8.GetBytes(appId + secretKey);
            digest.BlockUpdate(seed, 0, seed.Length);
            digest.DoFinal(sm3, 0);
            byte[] key = sm3.Take(16).ToArray();
            return Hex.ToHexString(EasyGmUtils.sm4Encrypt(key, Encoding.UTF8.GetBytes(json))).ToUpper();
        }

        public static string sign(JObject jdata, string secretKey, string privateKey)
        {
            StringBuilder sb = new StringBuilder();
            foreach (JProperty p in jdata.Properties().OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                if (p.Value.Type == JTokenType.Null || (p.Value.Type == JTokenType.String && (string)p.Value == "")) continue;
                if (sb.Length > 0) sb.Append('&');
                sb.Append(p.Name).Append('=').Append(p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None));
            }
            byte[] text = Encoding.UTF8.GetBytes(sb.ToString() + "&key=" + secretKey);

            X9ECParameters x9 = GMNamedCurves.GetByName("sm2p256v1");
            ECPrivateKeyParameters key = new ECPrivateKeyParameters(new BigInteger(privateKey, 16),
                new ECDomainParameters(x9.Curve, x9.G, x9.N, x9.H));
            SM2Signer signer = new SM2Signer();
            signer.Init(true, new ParametersWithRandom(key, new SecureRandom()));
            signer.BlockUpdate(text, 0, text.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        }
    }
}
