// Stand-in for PdfiumViewer (a PDF renderer over PDFium), which the package registry does not serve; a plain stand-in.
// Only what CaldaDorMgr calls: PdfDocument.Load(Stream), GetPageSize(int) and Render2(...). Load reads the whole stream
// the way PDFium does (it sets Position, then reads block by block with offset 0), checks the PDF header and finds the
// pages and their MediaBox in the uncompressed objects; Render2 draws no content: it gives a blank page image of the asked size.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        private const int BlockSize = 4096;
        private static readonly SizeF Letter = new SizeF(612, 792);

        private readonly List<SizeF> pageSizes;

        private PdfDocument(List<SizeF> pageSizes)
        {
            this.pageSizes = pageSizes;
        }

        public static PdfDocument Load(Stream stream)
        {
            byte[] data = new byte[stream.Length];
            byte[] block = new byte[BlockSize];
            long position = 0;
            while (position < data.Length)
            {
                stream.Position = position;
                int read = stream.Read(block, 0, (int)Math.Min(BlockSize, data.Length - position));
                if (read <= 0)
                    break;
                Buffer.BlockCopy(block, 0, data, (int)position, read);
                position += read;
            }
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(data, 0, (int)position);
            if (!text.StartsWith("%PDF-"))
                throw new IOException("File is not a PDF document");

            SizeF inherited = Letter;
            Match pages = Regex.Match(text, @"/Type\s*/Pages\b(?:(?!endobj).)*?/MediaBox\s*\[([^\]]*)\]", RegexOptions.Singleline);
            if (pages.Success)
                inherited = ParseBox(pages.Groups[1].Value, Letter);

            List<SizeF> sizes = new List<SizeF>();
            foreach (Match obj in Regex.Matches(text, @"\bobj\b(.*?)\bendobj\b", RegexOptions.Singleline))
            {
                string body = obj.Groups[1].Value;
                if (!Regex.IsMatch(body, @"/Type\s*/Page(?![a-zA-Z])"))
                    continue;
                Match box = Regex.Match(body, @"/MediaBox\s*\[([^\]]*)\]");
                sizes.Add(box.Success ? ParseBox(box.Groups[1].Value, inherited) : inherited);
            }
            if (sizes.Count == 0)
                sizes.Add(inherited);       // pages kept in compressed object streams are not read by this stand-in
            return new PdfDocument(sizes);
        }

        private static SizeF ParseBox(string box, SizeF fallback)
        {
            string[] parts = box.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            float[] v = new float[4];
            if (parts.Length != 4)
                return fallback;
            for (int i = 0; i < 4; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                    return fallback;
            return new SizeF(Math.Abs(v[2] - v[0]), Math.Abs(v[3] - v[1]));
        }

        public SizeF GetPageSize(int page)
        {
            if (page < 0 || page >= pageSizes.Count)
                throw new ArgumentOutOfRangeException("page");
            return pageSizes[page];
        }

        public Image Render2(int page, int width, int height, float dpiX, float dpiY, bool forPrinting)
        {
            if (page < 0 || page >= pageSizes.Count)
                throw new ArgumentOutOfRangeException("page");
            Bitmap bitmap = new Bitmap(width, height);
            bitmap.SetResolution(dpiX, dpiY);
            using (Graphics g = Graphics.FromImage(bitmap))
                g.Clear(Color.White);
            return bitmap;
        }

        public void Dispose()
        {
        }
    }
}
