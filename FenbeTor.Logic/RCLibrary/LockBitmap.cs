using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// Copies a Bitmap's pixels into Pixels for fast access. Call LockBits before GetPixel and
    /// SetPixel, then UnlockBits to write the changes back and release the lock.
    /// </summary>
    public class LockBitmap
    {
        Bitmap source = null;
        IntPtr Iptr = IntPtr.Zero;
        BitmapData bitmapData = null;

        public byte[] Pixels{ get; set; }
        public int Depth { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public LockBitmap(Bitmap source)
        {
            this.source = source;
        }

        /// <summary>
        /// Lock bitmap data
        /// </summary>
        public void LockBits()
        {
            try
            {
                // Get width and height of bitmap
                Width = source.Width;
                Height = source.Height;

                // get total locked pixels count
                int PixelCount = Width * Height;

                // Create rectangle to lock
                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, Width, Height);

                // get source bitmap pixel format size
                Depth = System.Drawing.Image.GetPixelFormatSize(source.PixelFormat);

                // Check if bpp (Bits Per Pixel) is 8, 24, or 32
                if (Depth != 8 && Depth != 24 && Depth != 32)
                {
                    throw new ArgumentException("Only 8, 24 and 32 bpp images are supported.");
                }

                // Lock bitmap and return bitmap data
                bitmapData = source.LockBits(rect, ImageLockMode.ReadWrite,
                                             source.PixelFormat);

                // create byte array to copy pixel values (each row is Stride bytes: its pixels and padding)
                int step = Depth / 8;
                // Rows are padded to a multiple of 4 bytes. For example, a 181-pixel row at 24 bpp
                // needs 543 bytes but has a stride of 544.
                Pixels = new byte[bitmapData.Stride * Height];
                Iptr = bitmapData.Scan0;

                // Copy data from pointer to array
                Marshal.Copy(Iptr, Pixels, 0, Pixels.Length);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Unlock bitmap data
        /// </summary>
        public void UnlockBits()
        {
            try
            {
                // Copy data from byte array to pointer
                Marshal.Copy(Pixels, 0, Iptr, Pixels.Length);

                // Unlock bitmap data
                source.UnlockBits(bitmapData);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Get the color of the specified pixel
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public Color GetPixel(int x, int y)
        {
            Color clr = Color.Empty;

            // Get color components count
            int step = Depth / 8;

            // Get start index of the specified pixel
            int i = (y * bitmapData.Stride) + x * step;

            if (i > Pixels.Length - step)
                throw new IndexOutOfRangeException();

            if (Depth == 32) // For 32 bpp get Red, Green, Blue and Alpha
            {
                // Bytes are stored blue first: B, G, R, then A.
                byte b = Pixels[i];
                byte g = Pixels[i + 1];
                byte r = Pixels[i + 2];
                byte a = Pixels[i + 3]; // a
                clr = Color.FromArgb(a, r, g, b);
            }
            if (Depth == 24) // For 24 bpp get Red, Green and Blue
            {
                byte b = Pixels[i];
                byte g = Pixels[i + 1];
                byte r = Pixels[i + 2];
                clr = Color.FromArgb(r, g, b);
            }
            if (Depth == 8)
            // For 8 bpp get color value (Red, Green and Blue values are the same)
            {
                byte c = Pixels[i];
                clr = Color.FromArgb(c, c, c);
            }
            return clr;
        }

        /// <summary>
        /// Set the color of the specified pixel
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="color"></param>
        public void SetPixel(int x, int y, Color color)
        {
            // Get color components count
            int step = Depth / 8;

            // Get start index of the specified pixel
            int i = (y * bitmapData.Stride) + x * step;

            if (Depth == 32) // For 32 bpp set Red, Green, Blue and Alpha
            {
                Pixels[i] = color.B;
                Pixels[i + 1] = color.G;
                Pixels[i + 2] = color.R;
                Pixels[i + 3] = color.A;
            }
            if (Depth == 24) // For 24 bpp set Red, Green and Blue
            {
                Pixels[i] = color.B;
                Pixels[i + 1] = color.G;
                Pixels[i + 2] = color.R;
            }
            if (Depth == 8)
            // For 8 bpp set color value (Red, Green and Blue values are the same)
            {
                // Only the blue component is stored, and GetPixel reads it back as grey.
                Pixels[i] = color.B;
            }
        }

        public void SaveToFile(string fpath)
        {
            if (source != null)
                source.Save(fpath);
        }
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Returns null when source is null or the conversion throws. The GDI handle is freed in
        /// either case.
        /// </summary>
        public WriteableBitmap getWriteableBitmap()
        {
            if (source == null)
                return null;
            IntPtr hBitmap = IntPtr.Zero;
            try
            {
                hBitmap = source.GetHbitmap();
                return new WriteableBitmap(Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()));
            }
            catch (Exception e) { }
            finally
            {
                if (hBitmap != IntPtr.Zero)
                    DeleteObject(hBitmap); // the bitmap source holds its own copy
            }
            return null;
        }
        /// <summary>
        /// Crops a uniform black band, or else a white one, from the right edge of the image,
        /// scales the rest to 548x789 and overwrites the file as PNG. A missing or unreadable file,
        /// or an image with no qualifying band, leaves the file untouched.
        /// </summary>
        public static void CropIfNeeds(string imgPath)
        {
            System.Drawing.Image sourceImage = null;
            System.IO.FileStream fs2 = null;
            if (!System.IO.File.Exists(imgPath))
                return;
            try
            {
                fs2 = new System.IO.FileStream(imgPath, System.IO.FileMode.Open);
                // Image.FromStream needs its stream open for the image's lifetime, hence the copy.
                using (System.Drawing.Image streamImage = System.Drawing.Image.FromStream(fs2))
                    sourceImage = new System.Drawing.Bitmap(streamImage); // a copy that does not need the stream closed below
            }
            catch (Exception e)
            {

            }
            finally
            {
                if (fs2 != null)
                {
                    fs2.Close();
                    fs2.Dispose();
                }
            }

            if (sourceImage != null)
            {
                // new Bitmap(image) yields 32 bpp ARGB, a depth that LockBits accepts.
                var bmp = new System.Drawing.Bitmap(sourceImage);
                int w = CheckRightField(bmp, System.Drawing.Color.FromArgb(0, 0, 0));
                // White is tried only when no black band qualifies.
                if (w == 0)
                    w = CheckRightField(bmp, System.Drawing.Color.FromArgb(255, 255, 255));
                if (w > 0)
                    ResizeImage(cropImage(bmp, new System.Drawing.Rectangle(0, 0, w, bmp.Height)), new System.Drawing.Size(548, 789)).Save(imgPath, System.Drawing.Imaging.ImageFormat.Png);
            }


        }
        /// <summary>
        /// Moves left from the right edge while each whole column equals compareClr. It returns the
        /// leftmost such column, which becomes the width kept, or 0 when no band qualifies. It
        /// never goes below column 181.
        /// </summary>
        private static int CheckRightField(System.Drawing.Bitmap bmp, System.Drawing.Color compareClr)
        {
            LockBitmap lbmp = new LockBitmap(bmp);
            lbmp.LockBits();
            int cropWidth = lbmp.Width - 1;
            for (int i = lbmp.Width - 1; i > 180; --i)
            {
                bool allColEq = true;
                // Rows 0–4 are not compared, so marks along the top edge do not stop the match.
                for (int j = 5; j < lbmp.Height; ++j)
                {
                    System.Drawing.Color clr = lbmp.GetPixel(i, j);
                    // Alpha is ignored.
                    if (clr.R != compareClr.R || clr.G != compareClr.G || clr.B != compareClr.B)
                    {
                        allColEq = false;
                        break;
                    }
                }
                if (allColEq == false)
                    break;
                cropWidth = i;
            }
            // Only a band covering at least half the width counts. With a width of 1000, a band
            // starting at column 400 returns 400 and one starting at 600 returns 0. Images
            // narrower than 362 pixels therefore always return 0.
            if (cropWidth > lbmp.Width / 2)
                cropWidth = 0;
            lbmp.UnlockBits();
            return cropWidth;
        }

        private static System.Drawing.Bitmap cropImage(System.Drawing.Bitmap img, System.Drawing.Rectangle cropArea)
        {
            return img.Clone(cropArea, img.PixelFormat);
        }

        private static System.Drawing.Bitmap ResizeImage(System.Drawing.Bitmap imgToResize, System.Drawing.Size size)
        {
            try
            {
                var b = new System.Drawing.Bitmap(size.Width, size.Height);
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(imgToResize, 0, 0, size.Width, size.Height);
                }
                return b;
            }
            catch
            {
            }
            return null;
        }
    }
}
