using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System.IO;

namespace TalriVia.SharedUtility
{
    /// <summary>
    /// AES-GCM in the format the browser-side SJCL library exchanges: a base64 IV, "~", then base64
    /// ciphertext with the tag appended.
    /// </summary>
    public static class SJCL_Compat_Crypto
    {
        /* The key is not generated here. You are probably going to have to
         * generate a 32 byte key for transmission with the 'Encrypt' function
         * in this class, which both completely encrypts and base64 encodes
         * your data.
         */

        #region BouncyCastle Variables and Functions
        private static readonly SecureRandom Random = new SecureRandom();

        //Preconfigured Encryption Parameters
        public static readonly int IVBitSize = 128;
        /// <summary>
        /// Both Encrypt and Decrypt use this value, and it must match the browser side. Changing it
        /// makes existing ciphertexts fail verification.
        /// </summary>
        public static readonly int MacBitSize = 64;
        /// <summary>
        /// The AES key size actually used comes from the length of the decoded key passed in.
        /// </summary>
        public static readonly int KeyBitSize = 256;

        /// <summary>
        /// Encrypts plaintext using SJCL's AES-256-GCM encryption scheme with a random 128-bit IV for every encryption.
        /// It uses a 64-bit MAC, that is, digests are truncated down to the first 8 bytes.
        /// Encrypts using AES-256 and regenerates IV at every encryption.
        /// </summary>
        /// <param name="b64Key"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static string Encrypt(string b64Key, string message)
        {
            byte[] key = Convert.FromBase64String(b64Key);
            byte[] msg = Encoding.UTF8.GetBytes(message);

            //Random bytrs (IV)
            var iv = new byte[IVBitSize / 8];
            // A fresh IV on every call. Reusing an IV with the same key in GCM breaks both secrecy
            // and authentication.
            Random.NextBytes(iv, 0, iv.Length);

            var cipher = new GcmBlockCipher(new AesFastEngine());
            // Explicity specifing the MAC size. SJCL defaults to a 64 bit MAC, while BC defaults to 128 bit MAC.
            var parameters = new AeadParameters(new KeyParameter(key), MacBitSize, iv);

            //Initialize encryption
            cipher.Init(true, parameters);

            // The output is the message length plus the 8-byte tag. For example, a 5-byte message
            // gives 13 bytes.
            var cipherText = new byte[cipher.GetOutputSize(msg.Length)];
            var len = cipher.ProcessBytes(msg, 0, msg.Length, cipherText, 0);
            // DoFinal writes the authentication tag after the encrypted bytes.
            cipher.DoFinal(cipherText, len);

            //Create a base64 encoded string with the IV and Cipher Text concatinated.
            //The IV does not need to be secret. The 'msg' does.
            string retText = Convert.ToBase64String(cipherText);
            string retIV = Convert.ToBase64String(iv);

            // A 16-byte IV encodes to 24 base64 characters. The base64 alphabet has no "~", so the
            // separator is unambiguous.
            return retIV + "~" + retText;
        }

        /// <summary>
        /// Decrypts ciphertext produced by SJCL's AES-256-GCM encryption scheme, given as a base64 IV, '~' and base64 ciphertext.
        /// It uses a 64-bit MAC, that is, digests are truncated down to the first 8 bytes.
        /// Returns null if verification fails.
        /// </summary>
        /// <param name="b64Key"></param>
        /// <param name="b64_iv_and_ct"></param>
        /// <returns></returns>
        public static string Decrypt(string b64Key, string b64_iv_and_ct)
        {
            byte[] key = Convert.FromBase64String(b64Key);

            string[] iv_and_ct = b64_iv_and_ct.Split('~');
            // Exactly one "~" is accepted.
            if (iv_and_ct.Length != 2)
                throw new InvalidDataException("Encrypted data is not in the expected format: Encrypted data not preceded by IV~");

            byte[] iv = Convert.FromBase64String(iv_and_ct[0]);
            byte[] ct = Convert.FromBase64String(iv_and_ct[1]);

            using (var cipherStream = new MemoryStream(ct))
            using (var cipherReader = new BinaryReader(cipherStream))
            {
                var cipher = new GcmBlockCipher(new AesFastEngine());
                var parameters = new AeadParameters(new KeyParameter(key), MacBitSize, iv);

                //Initialize decryption
                cipher.Init(false, parameters);
                var cipherText = cipherReader.ReadBytes(ct.Length);
                // When decrypting, the output size is the input length minus the 8 tag bytes. For
                // example, 13 bytes gives 5.
                byte[] msg = new byte[cipher.GetOutputSize(cipherText.Length)];
                try
                {
                    var len = cipher.ProcessBytes(cipherText, 0, cipherText.Length, msg, 0);
                    // DoFinal checks the tag. A wrong key or altered data throws
                    // InvalidCipherTextException, which becomes null.
                    cipher.DoFinal(msg, len);
                }
                catch (InvalidCipherTextException)
                {
                    return null; //Return null if verification fails.
                }

                return Encoding.UTF8.GetString(msg);
            }
        }
        #endregion
    }
}
