/*
 * Maps a bool to Visibility in reverse: true collapses, false shows, and non-bool input, including
 * null, stays visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TorreTix.UI.Converters;

public class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
            return b ? Visibility.Collapsed : Visibility.Visible;
        return Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Returns true only for Collapsed, so both Hidden and Visible map back to false.
        return value is Visibility v && v == Visibility.Collapsed;
    }
}
