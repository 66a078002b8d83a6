using System;
using System.Security.Cryptography;
using System.Text;

namespace FenbeTor.Logic.RCLibrary
{
    public class LongIdObj
    {
        public byte[] k;
        public byte[] iv;
    }

    public class LongIdDecryptor
    {
        public static byte[] zeroIv = new byte[16];

        public LongIdObj decryptLongId( string longId, string isbn )
        {
            byte[] buffer = hexStringToByteArray( longId );

            byte[] encrypted_k = new byte[48];
            byte[] encrypted_iv = new byte[16];

            Array.Copy( buffer, 0, encrypted_k, 0, encrypted_k.Length );
            Array.Copy( buffer, encrypted_k.Length, encrypted_iv, 0, encrypted_iv.Length );

            //// derive master key

            byte[] secret = deriveMaster("std::exception..std::bad_exception:" + isbn);

            var obj = new LongIdObj()
            {
                k = decryptBuffer( "CBC", secret, zeroIv, encrypted_k ),
                iv = encrypted_iv
            };

            return obj;
        }


        byte[] deriveMaster( string secret )
        {
            byte[] buf = Encoding.UTF8.GetBytes( secret );

            buf = calculateSha256( buf );

            int mask = 1;
            mask |= (buf[7] & 0x40) >> 3;
            mask |= (buf[5] & 0x02);
            mask |= (buf[1] & 0x18) >> 3;
            mask |= (buf[31] & 0x21) << 2;
            mask |= (buf[10] & 0x6) << 3;

            for (int i = 1; i <= 128; i <<= 1)
            {
                if ((mask & i) == 0)
                {
                    buf = calculateSha256( buf );
                }
                else
                {
                    buf = encryptBuffer( "CBC", buf, zeroIv, buf );
                    byte[] newBuf = new byte[32];
                    Array.Copy( buf, 0, newBuf, 0, 32 );
                    buf = newBuf;
                }
                buf[15] ^= 0xa5;
            }
            return buf;
        }

        public byte[] encryptBuffer( string transformation, byte[] key, byte[] iv, byte[] src )
        {
            byte[] dest = encrypt( key, iv, src );

            return dest;
        }



        public byte[] decryptBuffer( string transformation, byte[] key, byte[] iv, byte[] src )
        {
            byte[] dest = decrypt( key, iv, src );

            return dest;
        }





        static byte[] calculateSha256( byte[] buf )
        {
            SHA256Managed hash = new SHA256Managed();
            var sb = new StringBuilder();
            var hashBytes = hash.ComputeHash( buf );
            foreach (byte b in hashBytes)
            {
                sb.Append( b.ToString( "x2" ) );
            }

            return hashBytes;
        }

        public static byte[] hexStringToByteArray( string s )
        {
            int len = s.Length;
            byte[] data = new byte[len / 2];
            for (int i = 0; i < len; i += 2)
            {
                data[i / 2] = (byte)((Convert.ToInt32( s[i].ToString(), 16 ) << 4)
                                     + Convert.ToInt32( s[i + 1].ToString(), 16 ));
            }
            return data;
        }



        public static byte[] encrypt( byte[] key, byte[] iv, byte[] src )
        {
            try
            {
                byte[] encrypted = EncryptAes( src, key, iv );
                return encrypted;
            }
            catch (Exception e)
            {
                Console.WriteLine( "Error: {0}", e.Message );
            }
            return null;
        }

        public static byte[] decrypt( byte[] key, byte[] iv, byte[] src )
        {
            try
            {
                byte[] roundtrip = DecryptAES( src, key, iv );
                return roundtrip;
            }
            catch (Exception e)
            {
                Console.WriteLine( "Error: {0}", e.Message );
            }
            return null;
        }

        static byte[] EncryptAes( byte[] input, byte[] Key, byte[] IV )
        {
            var outputStream = new System.IO.MemoryStream();
            Aes aes = new AesManaged();

            aes.Key = Key;
            aes.IV = IV;
            aes.Mode = CipherMode.CBC;

            var cryptoStream = new CryptoStream( outputStream, aes.CreateEncryptor( aes.Key, aes.IV ), CryptoStreamMode.Write );
            // Write data to encrypt into an unlocked memory.
            cryptoStream.Write( input, 0, input.Length );
            cryptoStream.Close();

            // Returning the encrypted data which is in the Memory Stream
            return outputStream.ToArray();
        }

        static byte[] DecryptAES( byte[] input, byte[] Key, byte[] IV )
        {
            var outputStream = new System.IO.MemoryStream();
            Aes aes = new AesManaged();

            aes.Key = Key;
            aes.IV = IV;
            aes.Mode = CipherMode.CBC;

            var cryptoStream = new CryptoStream( outputStream, aes.CreateDecryptor( aes.Key, aes.IV ), CryptoStreamMode.Write );
            // Write encrypted data into an unlocked memory.
            cryptoStream.Write( input, 0, input.Length );
            cryptoStream.Close();

            // Returning the decrypted data which is in the Memory Stream
            return outputStream.ToArray();
        }

    }
}
