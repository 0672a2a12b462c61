/*
 * Shows two resume versions side by side. Each side's JSON is re-indented and the two texts are
 * diffed line by line. Each diff line yields one row in both columns, so the columns always have
 * the same row count. Removed lines are tinted on the left and added lines on the right, with a
 * blank row opposite. The two scroll viewers copy each other's vertical offset.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorreTix.Core.Services;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Views.Popups;

public partial class ResumeDiffPopup : UserControl
{
    /// <summary>
    /// One cell of a column: its text and the fill behind it. An empty string marks the gap
    /// opposite an added or removed line.
    /// </summary>
    public sealed record DiffRow(string Text, Brush Background);

    private static readonly SolidColorBrush RemovedBrush = new(Color.FromRgb(58, 31, 31));
    private static readonly SolidColorBrush AddedBrush = new(Color.FromRgb(31, 58, 31));
    /// <summary>
    /// Unchanged lines and gaps share the transparent fill, so only real changes are tinted.
    /// </summary>
    private static readonly SolidColorBrush UnchangedBrush = Brushes.Transparent;

    public ResumeDiffPopup(ResumeDiffRequest request)
    {
        InitializeComponent();

        LeftLabel.Text = request.LeftLabel;
        // The time is converted to local time and shown as abbreviated month, day, year and a
        // 12-hour clock.
        LeftDate.Text = request.LeftCreatedAt.ToLocalTime().ToString("MMM d, yyyy h:mm tt");

        RightLabel.Text = request.RightLabel;
        RightDate.Text = request.RightCreatedAt.ToLocalTime().ToString("MMM d, yyyy h:mm tt");

        // Both sides are parsed and re-serialized with the same options, so JSON that differs only
        // in spacing or line layout gives identical text.
        var leftText = PrettyPrint(request.LeftContentJson);
        var rightText = PrettyPrint(request.RightContentJson);

        var lines = TextDiffService.DiffLines(leftText, rightText);
        var leftRows = new List<DiffRow>();
        var rightRows = new List<DiffRow>();

        // If the diff yields Unchanged A, Removed B and Added C, the left column gets A, B and a
        // blank, and the right gets A, a blank and C.
        foreach (var line in lines)
        {
            switch (line.Kind)
            {
                case DiffLineKind.Removed:
                    leftRows.Add(new DiffRow(line.Text, RemovedBrush));
                    rightRows.Add(new DiffRow(string.Empty, UnchangedBrush));
                    break;

                case DiffLineKind.Added:
                    leftRows.Add(new DiffRow(string.Empty, UnchangedBrush));
                    rightRows.Add(new DiffRow(line.Text, AddedBrush));
                    break;

                // Covers unchanged lines and any other kind, which appear on both sides untinted.
                default:
                    leftRows.Add(new DiffRow(line.Text, UnchangedBrush));
                    rightRows.Add(new DiffRow(line.Text, UnchangedBrush));
                    break;
            }
        }

        LeftItems.ItemsSource = leftRows;
        RightItems.ItemsSource = rightRows;

        LeftScroll.ScrollChanged += (s, e) =>
        {
            // Moving the other viewer raises its own ScrollChanged, which would move this one
            // back. The 0.5 tolerance ends that echo once the offsets match, and it skips events
            // that are only horizontal.
            if (Math.Abs(RightScroll.VerticalOffset - e.VerticalOffset) > 0.5)
                RightScroll.ScrollToVerticalOffset(e.VerticalOffset);
        };
        RightScroll.ScrollChanged += (s, e) =>
        {
            if (Math.Abs(LeftScroll.VerticalOffset - e.VerticalOffset) > 0.5)
                LeftScroll.ScrollToVerticalOffset(e.VerticalOffset);
        };
    }

    /// <summary>
    /// Blank input gives an empty string. Input that fails to parse is returned unchanged, because
    /// the catch takes any exception. For example, {"a":1} becomes three lines: {, then "a": 1
    /// indented, then }.
    /// </summary>
    private static string PrettyPrint(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return string.Empty;

        try
        {
            using var doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Checks each ancestor for a Window before a Popup, so whichever container is nearest is the
    /// one closed.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Walk the visual tree to close the hosting Window or Popup
        DependencyObject? parent = System.Windows.Media.VisualTreeHelper.GetParent(this);
        while (parent != null)
        {
            if (parent is Window window)
            {
                window.Close();
                return;
            }
            if (parent is System.Windows.Controls.Primitives.Popup popup)
            {
                popup.IsOpen = false;
                return;
            }
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }

        // Fallback: collapse the content if not inside a window or popup
        Visibility = Visibility.Collapsed;
    }
}
