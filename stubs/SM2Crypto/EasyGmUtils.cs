// Stand-in for the SM4 part of an outside SM (GuoMi) crypto helper library (SM2Crypto.Lib).
// SM4 in ECB mode with PKCS7 padding on BouncyCastle; the key must be 16 bytes.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace SM2Crypto.Lib
{
    public static class EasyGmUtils
    {
        public static byte[] sm4Encrypt(byte[] key, byte[] plain)
        {
            return Sm4(true, key, plain);
        }

        public static byte[] sm4Decrypt(byte[] key, byte[] cipher)
        {
            return Sm4(false, key, cipher);
        }

        private static byte[] Sm4(bool forEncryption, byte[] key, byte[] data)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher("SM4/ECB/PKCS7Padding");
            cipher.Init(forEncryption, ParameterUtilities.CreateKeyParameter("SM4", key));
            return cipher.DoFinal(data);
        }
    }
}
