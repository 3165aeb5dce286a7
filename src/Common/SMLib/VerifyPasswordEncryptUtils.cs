/*
 * Encrypts text with SM4 in CBC mode with PKCS7 padding through BouncyCastle, using a new random
 * 16-byte IV on each call. It returns Base64 of the IV followed by the ciphertext.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;


namespace DordaVik.Common.SMLib
{
    class VerifyPasswordEncryptUtils
    {
        public static string encrypt(string plaintext, string secKey) 
        {
            var key = Encoding.UTF8.GetBytes(secKey);
            // The length counts UTF-8 bytes, so a 16-character key containing any non-ASCII
            // character fails.
            if (key.Length != 16)
                throw new ArgumentException("Key must be 16 bytes (ASCII string of length 16).");

            byte[] iv = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(iv);

            var input = Encoding.UTF8.GetBytes(plaintext);

            var keyParam = ParameterUtilities.CreateKeyParameter("SM4", key);
            var parms = new ParametersWithIV(keyParam, iv);

            var cipher = CipherUtilities.GetCipher("SM4/CBC/PKCS7Padding");
            cipher.Init(true, parms);
            byte[] encrypted = cipher.DoFinal(input);

            // A 5-byte plaintext pads to one 16-byte block, which gives 32 bytes in all and 44
            // Base64 characters.
            byte[] ivPlusCipher = new byte[iv.Length + encrypted.Length];
            Buffer.BlockCopy(iv, 0, ivPlusCipher, 0, iv.Length);
            Buffer.BlockCopy(encrypted, 0, ivPlusCipher, iv.Length, encrypted.Length);

            return Convert.ToBase64String(ivPlusCipher);
        }
    }
}
