/*
 * Exposes a book file as a standard read-only Stream whose bytes may be decrypted on the fly. Each
 * Read asks the manager singleton for GetMinor. When it returns "2", Read decrypts the requested
 * range straight from the file path at the current position, copies it into the caller's buffer
 * and advances the position itself. Otherwise it reads the file bytes unchanged. The other members
 * forward to the inner FileStream, which Close releases.
 */
using System;
using FenbeTor.Logic.RCLibrary;

namespace CaldaDor
{
    class PdfiumStream : System.IO.Stream
    {
        private string fpath;
        private System.IO.FileStream fs;

        public PdfiumStream(string path)
        {
            fpath = path;
            // The file is opened read-only, and FileShare.ReadWrite lets other handles keep it
            // open for reading or writing meanwhile.
            fs = new System.IO.FileStream(path, System.IO.FileMode.Open,
             System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            string encrMinor = CaldaDorMgr.Instance.GetMinor();
            
            if (encrMinor.Equals("2"))
            {
                // Clamps the request to the bytes left, e.g. length 1000, position 900, count 4096
                // gives 100. At or past the end it returns 0, the Stream end-of-data signal.
                count = (int)Math.Min(count, fs.Length - fs.Position);
                if (count <= 0)
                    return 0;
                // DecryptBookRange reads by path, not through fs, so fs here only tracks the
                // position; the copy below assumes the result fits in buffer from offset.
                byte[] decrPart = RcsEncryptor.DecryptBookRange(fpath, CaldaDorMgr.Instance.GetLongId(), CaldaDorMgr.Instance.GetIsbn(), CaldaDorMgr.Instance.GetMinor(), fs.Position, count);
                int decrPartLen = decrPart.Length;
                for (int i = 0; i < decrPartLen; i++)
                    buffer[offset + i] = decrPart[i];
                // The position is advanced by hand because fs.Read was never called on this path.
                fs.Position += decrPartLen;
                return decrPartLen;
            }
            else
            {
                int length = fs.Read(buffer, offset, count);
                return length;
            }

        }
        public override bool CanRead
        {
            get { return fs.CanRead; }
        }

        public override bool CanSeek
        {
            get { return fs.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return fs.CanWrite; }
        }

        public override long Length
        {
            get { return fs.Length; }
        }

        public override long Position
        {
            get { return fs.Position; }
            set { fs.Position = value; }
        }

        public override void Flush()
        {
            fs.Flush();
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            return fs.Seek(offset, origin);
        }
        public override void SetLength(long value)
        {
            fs.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            fs.Write(buffer, offset, count);
        }
        /// <summary>
        /// Closes and disposes the inner file stream; no member works after this.
        /// </summary>
        public void Close()
        {
            fs.Close();
            fs.Dispose();
        }

    }
}
