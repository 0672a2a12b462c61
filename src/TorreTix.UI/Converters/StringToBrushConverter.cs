/*
 * Turns a color string into a SolidColorBrush for binding. Null, empty, non-string or unparseable
 * input falls back to gray, and the conversion works one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace TorreTix.UI.Converters;

public class StringToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string colorHex && !string.IsNullOrEmpty(colorHex))
        {
            try
            {
                // ColorConverter accepts forms such as "#FF0000" or named colors. "#FF0000" gives
                // a red brush, while a parse failure throws and falls through to gray.
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
            }
            catch
            {
                // Fallback if hex code string is invalid
            }
        }
        return Brushes.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any two-way binding that writes back through this converter throws.
        throw new NotSupportedException();
    }
}
