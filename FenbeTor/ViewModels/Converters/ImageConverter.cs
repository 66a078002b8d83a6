/*
 * Turns a System.Drawing bitmap into a WPF ImageSource for bindings by encoding it as PNG in
 * memory and decoding it with BitmapFrame. Null gives null, and ConvertBack always returns null.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using System.IO;
using System.Windows.Media.Imaging;

namespace FenbeTor.ViewModels.Converters
{
    [ValueConversion(typeof(System.Drawing.Bitmap), typeof(ImageSource))]
    public class ImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return null;

            ImageSource imgSource;
            using (var memory = new MemoryStream())
            {
                ((System.Drawing.Bitmap)value).Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                // Save leaves the stream position at the end, so it must be rewound before
                // decoding.
                memory.Seek(0, SeekOrigin.Begin);
                // OnLoad reads all pixels immediately, keeping the frame usable after the using
                // block disposes the stream.
                imgSource = BitmapFrame.Create(memory, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }

            return imgSource;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
