/*
 * WPF value converter that turns null, empty strings and any non-string value into
 * DependencyProperty.UnsetValue, so the binding uses its fallback; other strings pass through
 * unchanged.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace DalreNor
{
    /// <summary>
    /// Returns DependencyProperty.UnsetValue for null or empty string values
    /// </summary>
    public class NullImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            String strValue = value as string;
            if (strValue == null || strValue.Length == 0)
            {
                return DependencyProperty.UnsetValue;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: converting back throws.
            throw new NotImplementedException();
        }
    }

}
