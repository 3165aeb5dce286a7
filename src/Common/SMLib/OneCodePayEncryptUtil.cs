/*
 * Encrypts and decrypts UTF-8 text with SM4 through EasyGmUtils, using the UTF-8 bytes of secKey
 * as the key. encrypt returns upper-case hex of the ciphertext, and decrypt turns that hex back
 * into text.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using System;
using System.Security.Cryptography;
using System.Text;
using SM2Crypto.Lib;
using Org.BouncyCastle.Crypto;

namespace DordaVik.Common.SMLib
{
    class OneCodePayEncryptUtil
    {
        //加密方法
        public static string encrypt(string data, string secKey)
        {
           
            var key = Encoding.UTF8.GetBytes(secKey);
          
            var data1 = EasyGmUtils.sm4Encrypt(key, Encoding.UTF8.GetBytes(data));
            // Upper-casing keeps the round trip working, because Hex.Decode reads either case.
            var hexEncode = Hex.ToHexString(data1).ToUpper();
            return hexEncode;

        }

        //解密方法
        public static string decrypt(string data, string secKey)
    {
            var key = Encoding.UTF8.GetBytes(secKey);
            string json = Encoding.UTF8.GetString(EasyGmUtils.sm4Decrypt(key, Hex.Decode(data)));
            return json;

        }
    }
}
