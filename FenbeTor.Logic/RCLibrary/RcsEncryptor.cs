using System;
using System.Linq;
using System.Numerics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// AES in counter mode over book files, decrypting any byte range without reading from the file
    /// start.
    /// </summary>
    public class RcsEncryptor
    {

        public static int AES_BLOCK_SIZE = 16;

        /// <summary>
        /// Returns null for every minor other than "2". The file is opened with
        /// FileShare.ReadWrite, so other handles may keep it open for writing.
        /// </summary>
        public static byte[] DecryptBookRange( string srcPath, string longId, string isbn, string minor, long rangeStartByte, long rangeLength )
        {
            // For longid not needed calculating firstChapterId (of the book)
            //
            var decryptor = new LongIdDecryptor();
            using (var fileStream = File.Open( srcPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ))
            {

                // Parsing 'longid' format and extracting its parts: book key and iv.
                {
                    var obj = decryptor.decryptLongId( longId, isbn );
                    var key = obj.k;
                    var iv = obj.iv;

                    if (minor.Equals("2"))
                    {
                        byte[] decr = DecryptRangeFromFile( key, iv, fileStream, rangeStartByte, rangeLength );
                        return decr;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Example: {0x0A, 0xFF} gives "0x0A, 0xFF, ", with a separator after the last byte too.
        /// </summary>
        public static string bytesToHexString( byte[] inbyte )
        {
            StringBuilder hex = new StringBuilder();
            foreach (byte b in inbyte)
            {
                hex.Append( string.Format( "0x{0:X2}, ", b ) );
            }

            return hex.ToString();
        }

        /// <summary>
        /// Counter mode built from ECB with no padding: each encrypted counter block gives 16 mask
        /// bytes that are XORed with the input. The same call therefore encrypts and decrypts, and
        /// any input length works.
        /// </summary>
        public static void AesCtrTransform( byte[] key, byte[] salt, Stream inputStream, Stream outputStream )
        {
            SymmetricAlgorithm algorithm = new AesManaged
            {
                Mode = CipherMode.ECB,
                Padding = PaddingMode.None
            };

            // BlockSize is 128 bits, so this is 16.
            int blockSize = algorithm.BlockSize / 8;

            if (salt.Length != blockSize)
            {
                throw new ArgumentException( $"Salt size must be same as block size (actual: {salt.Length}, expected: {blockSize})" );
            }

            // Cloned so that incrementing the counter leaves the caller's salt unchanged.
            byte[] counter = (byte[])salt.Clone();

            Queue<byte> xorMask = new Queue<byte>();

            byte[] zeroIv = new byte[blockSize];
            // ECB ignores the IV; it is only needed by CreateEncryptor.
            ICryptoTransform counterEncryptor = algorithm.CreateEncryptor( key, zeroIv );

            int inByte;
            while ((inByte = inputStream.ReadByte()) != -1)
            {
                if (xorMask.Count == 0)
                {
                    var counterModeBlock = new byte[blockSize];

                    // The counter is encrypted before it is incremented, so the first mask comes
                    // from the salt itself. The increment treats it as a 128-bit big-endian
                    // number: a trailing 0xFF becomes 0x00 and carries left, and all-FF wraps to
                    // zero.
                    counterEncryptor.TransformBlock( counter, 0, counter.Length, counterModeBlock, 0 );

                    // increment counter
                    for (int i = counter.Length - 1; i >= 0; i--)
                        if (++counter[i] != 0)
                            break;

                    foreach (var b in counterModeBlock)
                    {
                        xorMask.Enqueue( b );
                    }
                }

                var mask = xorMask.Dequeue();
                outputStream.WriteByte( (byte)((byte)inByte ^ mask) );
            }
        }

        /// <summary>
        /// ivForBlock must be the counter of the first block in the portion. Only the first
        /// encPortionLength bytes are transformed; the rest of the returned buffer stays zero.
        /// </summary>
        public static byte[] AesCtrTransformPortion( byte[] key, byte[] ivForBlock, byte[] encryptedPortion, int encPortionLength )
        {
            byte[] buf = new byte[encryptedPortion.Length];

            SymmetricAlgorithm algorithm = new AesManaged
            {
                Mode = CipherMode.ECB,
                Padding = PaddingMode.None
            };

            int blockSize = algorithm.BlockSize / 8;

            if (ivForBlock.Length != blockSize)
            {
                throw new ArgumentException( $"Salt size must be same as block size (actual: {ivForBlock.Length}, expected: {blockSize})" );
            }

            byte[] counter = (byte[])ivForBlock.Clone();

            Queue<byte> xorMask = new Queue<byte>();

            byte[] zeroIv = new byte[blockSize];
            ICryptoTransform counterEncryptor = algorithm.CreateEncryptor( key, zeroIv );

            for (int i = 0; i < encPortionLength; i++)
            {
                byte inByte = encryptedPortion[i];
                if (xorMask.Count == 0)
                {
                    var counterModeBlock = new byte[blockSize];

                    counterEncryptor.TransformBlock( counter, 0, counter.Length, counterModeBlock, 0 );

                    // increment counter
                    for (int j = counter.Length - 1; j >= 0; j--)
                        if (++counter[j] != 0)
                            break;

                    foreach (var b in counterModeBlock)
                    {
                        xorMask.Enqueue( b );
                    }
                }

                var mask = xorMask.Dequeue();
                buf[i] = (byte)(inByte ^ mask);
            }
            return buf;
        }



        /// <summary>
        /// Works on whole 16-byte blocks around the range. Example: offset 20, length 30 covers
        /// bytes 20..49, so blocks 1..3 (48 bytes from byte 16) are read with counter IV+1, and 30
        /// bytes are copied from index 4. Returns null for length 0 or less, a range past the end
        /// of the file, nothing read, or any exception.
        /// </summary>
        public static byte[] DecryptRangeFromFile( byte[] key, byte[] iv, Stream inputStream, long offset, long length )
        {
            if (length <= 0)
                return null;

            try
            {
                byte[] ivForBlock = calculateIVForOffset( iv, offset );
                long fileLength = inputStream.Length;
                if (offset + length > fileLength)
                {
                    throw new Exception( "Offset + length is out of range" );
                }

                long offsetBlock = offset / AES_BLOCK_SIZE;
                long lengthBlock = (offset + length - 1) / AES_BLOCK_SIZE;

                long offsetOfBlockStart = offsetBlock * AES_BLOCK_SIZE;

                // The block-aligned portion must fit in an int.
                byte[] encryptedPortion = new byte[(int)((lengthBlock - offsetBlock + 1) * AES_BLOCK_SIZE)];
                int readBytesLength = 0;
                // Disposing the BinaryReader also closes inputStream, so a stream serves only one
                // call.
                using (BinaryReader loader = new BinaryReader( inputStream ))
                {
                    loader.BaseStream.Seek( offsetOfBlockStart, SeekOrigin.Begin );
                    readBytesLength = loader.Read( encryptedPortion, 0, encryptedPortion.Length );
                }

                if (readBytesLength > 0)
                {
                    byte[] decryptedPortion = AesCtrTransformPortion( key, ivForBlock, encryptedPortion, readBytesLength );
                    byte[] retBuf = new byte[length];
                    Array.Copy( decryptedPortion, (offset - offsetOfBlockStart), retBuf, 0, length );
                    return retBuf;
                }
            }
            catch (Exception ex)
            {
                
            }
            return null;
        }


        /// <summary>
        /// Reverses arr_in in place and returns that same array, turning big-endian into
        /// little-endian and back.
        /// </summary>
        static byte[] SwapByteArray( byte[] arr_in )
        {
            int len_half = arr_in.Length / 2;
            int last_in = arr_in.Length - 1;

            for (int i = 0; i < len_half; i++)
            {
                if (i >= last_in) break;
                var temp = arr_in[i];
                arr_in[i] = arr_in[last_in];
                arr_in[last_in] = temp;
                last_in--;
            }
            return arr_in;
        }

        static byte[] CloneArray( byte[] arr_in )
        {
            byte[] rvArray = new byte[arr_in.Length];
            for (int i = 0; i < arr_in.Length; i++)
            {
                rvArray[i] = arr_in[i];
            }

            return rvArray;
        }

        /// <summary>
        /// BigInteger reads the bytes as little-endian two's complement. The extra zero byte at the
        /// most significant end keeps the value non-negative: {0x80} alone is -128, while {0x80,
        /// 0x00} is 128.
        /// </summary>
        static byte[] AddZeroToArray( byte[] arr_in )
        {
            byte[] rvArray = new byte[arr_in.Length + 1];
            for (int i = 0; i < arr_in.Length; i++)
            {
                rvArray[i] = arr_in[i];
            }
            rvArray[arr_in.Length] = 0;
            return rvArray;
        }

        /// <summary>
        /// Values too small for 16 bytes pass through shorter and are left-padded with zeros by
        /// calculateIVForOffset.
        /// </summary>
        static byte[] RemoveZeroFromArray( byte[] arr_in )
        {
            if (arr_in.Length <= 16) return arr_in; // only a 17th byte (sign or carry) goes
            byte[] rvArray = new byte[arr_in.Length - 1];
            for (int i = 0; i < arr_in.Length - 1; i++)
            {
                rvArray[i] = arr_in[i];
            }

            return rvArray;
        }

        /// <summary>
        /// Treats the IV as a 128-bit big-endian counter and adds the block number of the offset. A
        /// carry past 128 bits is dropped. Example: an IV ending 0x...FF at offset 32 becomes
        /// 0x...01, with 1 carried into the byte before.
        /// </summary>
        static byte[] calculateIVForOffset( byte[] origIV, long blockOffset )
        {
            origIV = SwapByteArray( origIV );

            var bi1 = new BigInteger( AddZeroToArray( origIV ) );
            // blockOffset holds a byte offset here, so 20 gives block 1.
            bi1 += (BigInteger)(blockOffset / AES_BLOCK_SIZE);

            byte[] byteArray = RemoveZeroFromArray( bi1.ToByteArray() );

            byte[] IV = new byte[AES_BLOCK_SIZE];
            byteArray = SwapByteArray( byteArray );

            if (byteArray.Length >= AES_BLOCK_SIZE)
            {
                Array.Copy( byteArray, byteArray.Length - AES_BLOCK_SIZE, IV, 0, AES_BLOCK_SIZE );
            }
            else
            {
                // Shorter results are right-aligned, which restores the leading zero bytes of the
                // big-endian IV.
                Array.Copy( byteArray, 0, IV, (AES_BLOCK_SIZE - byteArray.Length), byteArray.Length );
            }

            return IV;

        }

    }
}
