/*
 * Lists content snapshots and diffs the selected snapshot against the one after it in the list,
 * which the labels call the previous snapshot. The selection handler rebuilds both columns and
 * their labels on every selection. The constructor selects the first entry when the list has one.
 * Rows are built as in the side-by-side diff: tinted removed lines on the left and added lines on
 * the right, with blanks opposite. The two scroll viewers mirror each other's vertical offset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorreTix.Core.Services;
using TorreTix.Data.Entities;

namespace TorreTix.UI.Views.Popups;

public partial class SchedulesSnapshotsPopup : UserControl
{
    public sealed record DiffRow(string Text, Brush Background);

    private static readonly SolidColorBrush RemovedBrush = new(Color.FromRgb(58, 31, 31));
    private static readonly SolidColorBrush AddedBrush = new(Color.FromRgb(31, 58, 31));
    private static readonly SolidColorBrush UnchangedBrush = Brushes.Transparent;

    private readonly IReadOnlyList<ContentSnapshotEntity> _snapshots;

    public SchedulesSnapshotsPopup(string headerText, IReadOnlyList<ContentSnapshotEntity> snapshots)
    {
        InitializeComponent();

        HeaderText.Text = headerText;
        // A null list becomes an empty one, so later Count and index reads need no null checks.
        _snapshots = snapshots ?? new List<ContentSnapshotEntity>();
        SnapshotsList.ItemsSource = _snapshots;

        // With no snapshots, nothing is selected and the diff columns stay empty.
        if (_snapshots.Count > 0)
        {
            SnapshotsList.SelectedIndex = 0;
        }

        // Setting the other viewer's offset raises its ScrollChanged in turn. The 0.5 tolerance
        // stops the echo once both offsets agree.
        LeftScroll.ScrollChanged += (_, e) =>
        {
            if (Math.Abs(RightScroll.VerticalOffset - e.VerticalOffset) > 0.5)
            {
                RightScroll.ScrollToVerticalOffset(e.VerticalOffset);
            }
        };

        RightScroll.ScrollChanged += (_, e) =>
        {
            if (Math.Abs(LeftScroll.VerticalOffset - e.VerticalOffset) > 0.5)
            {
                LeftScroll.ScrollToVerticalOffset(e.VerticalOffset);
            }
        };
    }

    private void SnapshotsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also reached when the selection is cleared. SelectedItem is then null, so the method
        // returns and leaves the previous rows in place.
        if (SnapshotsList.SelectedItem is not ContentSnapshotEntity selected)
        {
            return;
        }

        var selectedIndex = SnapshotsList.SelectedIndex;
        ContentSnapshotEntity? previous = null;
        // With three snapshots, index 0 is compared with index 1 and index 1 with index 2. Index 2
        // has no next entry, so previous stays null and the left text is empty.
        if (selectedIndex >= 0 && selectedIndex + 1 < _snapshots.Count)
        {
            previous = _snapshots[selectedIndex + 1];
        }

        // A null ContentText on either side is treated as empty text.
        var left = previous?.ContentText ?? string.Empty;
        var right = selected.ContentText ?? string.Empty;

        LeftLabel.Text = previous is null
            ? "Previous (none)"
            : $"Previous - {previous.CapturedAt.ToLocalTime():MMM d, yyyy h:mm tt}";

        RightLabel.Text = $"This snapshot - {selected.CapturedAt.ToLocalTime():MMM d, yyyy h:mm tt}";

        // Each diff line adds one row to both columns, so both columns always have the same number
        // of rows.
        var lines = TextDiffService.DiffLines(left, right);
        var leftRows = new List<DiffRow>();
        var rightRows = new List<DiffRow>();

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

                default:
                    leftRows.Add(new DiffRow(line.Text, UnchangedBrush));
                    rightRows.Add(new DiffRow(line.Text, UnchangedBrush));
                    break;
            }
        }

        LeftItems.ItemsSource = leftRows;
        RightItems.ItemsSource = rightRows;
    }

    /// <summary>
    /// Looks only for a Window ancestor. Any other host ends with the control hiding itself.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DependencyObject? parent = System.Windows.Media.VisualTreeHelper.GetParent(this);
        while (parent is not null)
        {
            if (parent is Window window)
            {
                window.Close();
                return;
            }
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }

        Visibility = Visibility.Collapsed;
    }
}
