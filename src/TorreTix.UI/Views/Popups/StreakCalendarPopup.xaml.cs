/*
 * Shows a writing-streak summary and a five-week calendar of daily word counts. The constructor
 * fills the three streak labels, then BuildCalendar adds DaysShown cells to CalendarGrid in date
 * order, beginning at GridStart. Past days and today are coloured by ColorFor from that day's
 * stats, while future days only get an outline. Clicking a past day or today shows its words and
 * goal in DayDetailLabel. Theme brushes are resolved once per instance, with hard-coded fallback
 * colours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorreTix.Data.Entities;

namespace TorreTix.UI.Views.Popups;

public partial class StreakCalendarPopup : UserControl
{
    private const int Weeks = 5;
    public const int DaysShown = Weeks * 7;

    /// <summary>
    /// Returns the application's theme brush for the key, or a solid brush of the fallback colour
    /// when there is no application or the resource is missing or not a Brush.
    /// </summary>
    private static Brush Res(string key, Color fallback) =>
        (Application.Current?.TryFindResource(key) as Brush) ?? new SolidColorBrush(fallback);

    private readonly Brush _metBrush = Res("StateSuccess", Color.FromRgb(0x10, 0xb9, 0x81));
    private readonly Brush _partialBrush = Res("StateWarning", Color.FromRgb(0xf5, 0x9e, 0x0b));
    private readonly Brush _emptyBrush = Res("BgHover", Color.FromRgb(0x26, 0x26, 0x2d));
    private readonly Brush _emptyOutline = Res("ForegroundMuted", Color.FromRgb(0x7e, 0x7e, 0x8a));
    private readonly Brush _futureOutline = Res("Border", Color.FromRgb(0x2a, 0x2a, 0x31));
    private readonly Brush _todayOutline = Res("Accent", Color.FromRgb(0x63, 0x66, 0xf1));
    private readonly Brush _dayLabelBrush = Res("ForegroundPrimary", Colors.White);

    public StreakCalendarPopup(int currentStreak, int longestStreak, int todayWords,
        IReadOnlyList<WritingDayStatsEntity> stats, int goalWordCount)
    {
        InitializeComponent();

        CurrentStreakLabel.Text = currentStreak.ToString();
        LongestStreakLabel.Text = longestStreak.ToString();
        TodayWordsLabel.Text = todayWords.ToString();

        BuildCalendar(stats, goalWordCount);
    }

    /// <summary>Sunday of the most recent week, then four more weeks back.</summary>
    internal static DateTime GridStart(DateTime today)
        => today.Date.AddDays(-(int)today.DayOfWeek - (Weeks - 1) * 7);

    private void BuildCalendar(IReadOnlyList<WritingDayStatsEntity> stats, int goalWordCount)
    {
        // Uses the UTC date, so near midnight the highlighted today can differ from the local
        // calendar day.
        DateTime today = DateTime.UtcNow.Date;
        // Time parts are dropped so lookups by midnight dates match; ToDictionary throws
        // ArgumentException if two stats fall on the same calendar date.
        Dictionary<DateTime, WritingDayStatsEntity> statsByDate =
            stats.ToDictionary(s => s.Date.Date, s => s);

        // If today is a Wednesday, DayOfWeek is 3, so start is 3 + 28 = 31 days back, a Sunday
        // four weeks before this week's Sunday; the 35 cells then run through the Saturday after
        // today.
        DateTime start = GridStart(today);

        for (int i = 0; i < DaysShown; i++)
        {
            DateTime date = start.AddDays(i);
            var cell = new Border
            {
                Width = 32,
                Height = 28,
                Margin = new Thickness(2),
                CornerRadius = new CornerRadius(2),
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Transparent,
                Cursor = Cursors.Hand
            };

            if (date > today)
            {
                // Future day
                cell.Background = Brushes.Transparent;
                cell.BorderBrush = _futureOutline;
                // Clears the hand cursor, and no click handler is attached to future cells.
                cell.Cursor = null;
                CalendarGrid.Children.Add(cell);
                continue;
            }

            statsByDate.TryGetValue(date, out WritingDayStatsEntity? stat);

            cell.Background = ColorFor(stat, goalWordCount);

            if (date == today)
            {
                // Today — accent outline
                cell.BorderBrush = _todayOutline;
            }
            else if (cell.Background == _emptyBrush)
            {
                cell.BorderBrush = _emptyOutline;
            }

            // Day-of-month label
            var label = new TextBlock
            {
                Text = date.Day.ToString(),
                Foreground = _dayLabelBrush,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            cell.Child = label;

            // Each handler keeps its own day's date and stats.
            DateTime capturedDate = date;
            WritingDayStatsEntity? capturedStats = stat;
            cell.MouseLeftButtonDown += (_, _) =>
            {
                int words = capturedStats?.WordsWritten ?? 0;
                // Prefers the goal stored on that day's stats; if there are no stats or the stored
                // goal is not positive, it uses the passed goalWordCount, and shows 'no goal' when
                // that is zero or less. Days without stats report 0 words.
                string goal = capturedStats?.GoalWordCount > 0
                    ? capturedStats.GoalWordCount.ToString()
                    : (goalWordCount > 0 ? goalWordCount.ToString() : "no goal");
                DayDetailLabel.Text = $"{capturedDate:MMM d}: {words} words / {goal} goal";
            };

            CalendarGrid.Children.Add(cell);
        }
    }

    private Brush ColorFor(WritingDayStatsEntity? stats, int goalWordCount)
    {
        if (stats == null || stats.WordsWritten == 0)
            return _emptyBrush; // Gray - no activity

        if (stats.MetGoal)
            return _metBrush; // Green - goal met

        return _partialBrush; // Amber - partial progress
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Checks the logical parent first, then climbs visual ancestors until a Popup is closed;
        // if none is found, the control collapses itself.
        DependencyObject? parent = LogicalTreeHelper.GetParent(this) ?? VisualTreeHelper.GetParent(this);
        while (parent != null)
        {
            if (parent is System.Windows.Controls.Primitives.Popup popup)
            {
                popup.IsOpen = false;
                return;
            }
            parent = VisualTreeHelper.GetParent(parent);
        }
        Visibility = Visibility.Collapsed;
    }
}
