using System.Globalization;
using System.Windows.Data;

namespace TorreTix.UI.Converters;

/// <summary>Shows a list of strings one per line in a TextBox and turns the edited text back into the list.</summary>
public class LinesConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is IEnumerable<string> lines ? string.Join(Environment.NewLine, lines) : string.Empty;

    /// <summary>
    /// Splits on '\n' only; trimming also strips the '\r' of "\r\n" line ends, and blank lines are
    /// dropped, so they never come back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => (value as string ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
}
