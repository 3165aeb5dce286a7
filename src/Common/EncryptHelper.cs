/*
 * Wraps request data for the payment center and checks the center's replies, using SM4 encryption
 * and SM2 signatures through BouncyCastle and the SM helper libraries. encrypt builds the header
 * fields and keeps a plain copy with the parsed data, used both for signing and for ret, then adds
 * the SM4 ciphertext of the original data text and the Base64 signature. decrypt reverses only the
 * SM4 step, and verify checks a reply that the caller has already rebuilt without encData and
 * signData. The SM4 key and the curve parameters are rebuilt on every call from the fields set in
 * the constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DordaVik.Common.SMLib;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using SM2Crypto.Lib;

namespace DordaVik.Common
{
    /// <summary>
    /// 移动支付（微医缴）报文加密、签名、解密、验签。
    /// 密钥均为十六进制串：privateKey为本院SM2私钥（32字节标量d），publicKey为中心SM2公钥
    /// （未压缩点04||X||Y，曲线sm2p256v1）。
    /// SM4密钥：SM3(UTF-8(appId + secretKey))的前16字节；SM4/ECB/PKCS7，密文为大写十六进制。
    /// 请求报文（encrypt的返回值）：{"appId","encType":"SM4","signType":"SM2","timestamp"(13位毫秒串),
    ///   "version":"1.0.0","encData","signData"}，encData为业务数据data原文（UTF-8）的SM4密文。
    /// 签名：SM3withSM2（默认用户ID "1234567812345678"，DER编码(r,s)，Base64），签名原文为
    ///   SignUtil.SortInput(报文去掉encData、signData并加上明文"data"对象) + "&amp;key=" + secretKey 的UTF-8。
    ///   请求中的data按发送的JSON原文解析（数字保持原写法，日期不转换）。
    /// 应答：中心同样以其私钥对 应答报文去掉encData、signData并加上明文"data"对象 签名，本院用中心公钥验签。
    /// </summary>
    public class EncryptHelper
    {
        private string appId;
        private string secretKey;
        private string publicKey;
        private string privateKey;

        public EncryptHelper(string appId, string secretKey, string publicKey, string privateKey)
        {
            this.appId = appId;
            this.secretKey = secretKey;
            this.publicKey = publicKey;
            this.privateKey = privateKey;
        }

        /// <summary>
        /// 加密并签名data，返回请求报文；ret为签名的明文报文
        /// </summary>
        public string encrypt(string data, ref string ret)
        {
            JObject jo = new JObject();
            jo.Add("appId", appId);
            jo.Add("encType", "SM4");
            jo.Add("signType", "SM2");
            jo.Add("timestamp", SignUtils.CurrentTimeStamp(false).ToString());
            jo.Add("version", "1.0.0");

            // The plain copy is taken before encData and signData exist, so the signed text and
            // ret contain only the header and the data.
            JObject joPlain = (JObject)jo.DeepClone();
            // The data is parsed rather than inserted as a string, so it appears as a JSON object
            // in the signed text. Decimal parsing and turning off date parsing keep values such as
            // 12.50 or date strings from being rewritten as double or DateTime.
            JsonTextReader reader = new JsonTextReader(new StringReader(data))
            {
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Decimal
            };
            joPlain.Add("data", JToken.ReadFrom(reader));
            ret = joPlain.ToString(Formatting.None);

            // The ciphertext comes from the bytes of the original data string, not from the
            // re-serialised copy.
            jo.Add("encData", Hex.ToHexString(EasyGmUtils.sm4Encrypt(sm4Key(), Encoding.UTF8.GetBytes(data))).ToUpper());
            jo.Add("signData", sign(SignUtil.SortInput(joPlain) + "&key=" + secretKey));
            return jo.ToString(Formatting.None);
        }

        /// <summary>
        /// 解密encData，返回明文
        /// </summary>
        public string decrypt(string encData)
        {
            return Encoding.UTF8.GetString(EasyGmUtils.sm4Decrypt(sm4Key(), Hex.Decode(encData)));
        }

        /// <summary>
        /// 用中心公钥验签；jo为去掉encData、signData并加上明文data的应答
        /// </summary>
        public bool verify(JObject jo, string signData)
        {
            try
            {
                // The same plain-text rule as in signing applies here, so the caller's object must
                // hold exactly the fields the center signed. Any parse or key error is logged and
                // reported as false.
                byte[] text = Encoding.UTF8.GetBytes(SignUtil.SortInput(jo) + "&key=" + secretKey);
                SM2Signer signer = new SM2Signer();
                signer.Init(false, new ECPublicKeyParameters(curve().Curve.DecodePoint(Hex.Decode(publicKey)), curve()));
                signer.BlockUpdate(text, 0, text.Length);
                return signer.VerifySignature(Convert.FromBase64String(signData));
            }
            catch (Exception ex)
            {
                Variables.Global.writeLog("验签异常：" + ex.Message);
                return false;
            }
        }

        private string sign(string plain)
        {
            byte[] text = Encoding.UTF8.GetBytes(plain);
            SM2Signer signer = new SM2Signer();
            // The hex private key becomes the scalar d. Because of the random source, signing the
            // same text twice gives different Base64 values.
            signer.Init(true, new ParametersWithRandom(new ECPrivateKeyParameters(new BigInteger(privateKey, 16), curve()), new SecureRandom()));
            signer.BlockUpdate(text, 0, text.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        }

        private byte[] sm4Key()
        {
            byte[] seed = Encoding.UTF8.GetBytes(appId + secretKey);
            byte[] sm3 = new byte[32];
            SM3Digest digest = new SM3Digest();
            digest.BlockUpdate(seed, 0, seed.Length);
            digest.DoFinal(sm3, 0);
            // Only the first 16 of the 32 SM3 bytes are used, which gives a 128-bit SM4 key that
            // stays the same for every call with these fields.
            return sm3.Take(16).ToArray();
        }

        private static ECDomainParameters curve()
        {
            X9ECParameters x9 = GMNamedCurves.GetByName("sm2p256v1");
            return new ECDomainParameters(x9.Curve, x9.G, x9.N, x9.H);
        }
    }
}
