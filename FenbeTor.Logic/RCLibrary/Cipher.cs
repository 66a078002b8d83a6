using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FenbeTor.Logic.RCLibrary
{
    // Reversible encryption of stored values (ini values, interactive-login passwords, content caches).
    // AES-256-CBC with the application's own internal key; the result starts with the random IV.
    // The key argument of the overloads is not part of the key: writer and reader pass different strings
    // (e.g. "CONTENT_CACHE_KEY_PLACEHOLDER" and ""), so data is always sealed with the internal key.
    public static class Cipher
    {
        /// <summary>
        /// The salt is fixed, so the derived key is the same on every run and machine. That is what
        /// lets values written in one session be read back in the next.
        /// </summary>
        private static readonly byte[] salt = Encoding.ASCII.GetBytes("FenbeTor.Logic.RCLibrary.Cipher");
        private static byte[] key;

        private static byte[] Key
        {
            get
            {
                // Derived lazily and cached for the process. There is no lock, but two racing
                // threads derive identical bytes from the fixed inputs.
                if (key == null)
                {
                    using (var kdf = new Rfc2898DeriveBytes("DalreNor-settings-store", salt, 1000))
                    {
                        // 32 bytes selects AES-256.
                        key = kdf.GetBytes(32);
                    }
                }
                return key;
            }
        }

        public static string Encrypt(string plain, string key = null)
        {
            // Null and "" pass through unencrypted; Decrypt turns either back into "".
            if (string.IsNullOrEmpty(plain))
                return plain;
            return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(plain), key));
        }

        // Returns "" when the input is not something Encrypt produced (plain ini values are read through here too).
        public static string Decrypt(string cipher, string key = null)
        {
            try
            {
                // Base64 text always has a length that is a multiple of 4. Rejecting other lengths
                // here filters most plain ini values without a FormatException.
                if (string.IsNullOrEmpty(cipher) || cipher.Length % 4 != 0)
                    return "";
                byte[] data = Convert.FromBase64String(cipher);
                // At least the 16-byte IV plus one 16-byte padded block, and always whole blocks.
                // For example, 5 plaintext bytes give 16 + 16 = 32 bytes, or 44 Base64 characters.
                if (data.Length < 32 || data.Length % 16 != 0)
                    return "";
                // The throwing UTF-8 decoder turns invalid byte sequences into an exception, and
                // so into "", rather than replacement characters.
                return new UTF8Encoding(false, true).GetString(Decrypt(data, key));
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static byte[] Encrypt(byte[] data, string key = null)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    // The IV is written in front of the ciphertext; Decrypt reads the first 16
                    // bytes back as the IV.
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                    }
                    // Disposing the CryptoStream flushed the final padded block.
                    // MemoryStream.ToArray still works on the closed stream.
                    return ms.ToArray();
                }
            }
        }

        public static byte[] Decrypt(byte[] data, string key = null)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                byte[] iv = new byte[16];
                Array.Copy(data, 0, iv, 0, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // Strips the PKCS7 padding. Bad padding throws CryptographicException, which
                    // only the string overload catches. Input shorter than 16 bytes fails at the
                    // IV copy.
                    return decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                }
            }
        }
    }
}
