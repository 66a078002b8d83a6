// Stand-in for Xceed.Wpf.Toolkit (Extended WPF Toolkit), which the package registry does not serve.
// Only the one type the program's XAML uses: WatermarkTextBox, a TextBox that shows its Watermark while it is empty and
// not focused, and the xmlns URI that maps the XAML prefix xctk to this namespace.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.Register("Watermark", typeof(object), typeof(WatermarkTextBox), new PropertyMetadata(null, OnWatermarkChanged));

        private readonly VisualBrush watermarkBrush;
        private readonly Label watermarkLabel;

        public WatermarkTextBox()
        {
            watermarkLabel = new Label { Foreground = Brushes.Gray, Padding = new Thickness(2, 0, 0, 0) };
            watermarkBrush = new VisualBrush(watermarkLabel) { AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center, Stretch = Stretch.None };
            TextChanged += (s, e) => UpdateWatermark();
            GotKeyboardFocus += (s, e) => UpdateWatermark();
            LostKeyboardFocus += (s, e) => UpdateWatermark();
        }

        public object Watermark
        {
            get { return GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }

        private static void OnWatermarkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WatermarkTextBox box = (WatermarkTextBox)d;
            box.watermarkLabel.Content = e.NewValue;
            box.UpdateWatermark();
        }

        private void UpdateWatermark()
        {
            bool show = Watermark != null && string.IsNullOrEmpty(Text) && !IsKeyboardFocused;
            if (show)
                Background = watermarkBrush;
            else
                ClearValue(BackgroundProperty);
        }
    }
}
