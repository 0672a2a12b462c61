/*
 * Draws a red dotted wavy underline beneath each spelling issue supplied through UpdateIssues, on
 * the selection layer. BackgroundGeometryBuilder turns each issue into per-visual-line rectangles,
 * so a word wrapped across lines gets one wave per piece. GetIssueAtOffset searches the same
 * stored list for hit testing.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using TorreTix.Core.Models;

namespace TorreTix.Editor.SpellCheck;

public class SpellCheckErrorMarker : IBackgroundRenderer
{
    private static readonly Pen SpellingPen;
    private IReadOnlyList<SpellingIssue> _issues = Array.Empty<SpellingIssue>();

    static SpellCheckErrorMarker()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
        brush.Freeze();
        SpellingPen = new Pen(brush, 1) { DashStyle = DashStyles.Dot };
        SpellingPen.Freeze();
    }

    public KnownLayer Layer => KnownLayer.Selection;

    public void UpdateIssues(IReadOnlyList<SpellingIssue> issues)
    {
        _issues = issues;
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // The stored list must not be null, since its Count is read; an empty list draws nothing.
        if (_issues.Count == 0) return;

        foreach (var issue in _issues)
        {
            // Issues whose range ends past the current text length are skipped.
            if (issue.Offset < 0 || issue.Offset + issue.Length > textView.Document.TextLength) continue;

            var segment = new TextSegment { StartOffset = issue.Offset, Length = issue.Length };
            var rects = BackgroundGeometryBuilder.GetRectsForSegment(textView, segment, extendToFullWidthAtLineEnd: false);

            foreach (var rect in rects)
            {
                // The wave runs from here up to 2 px higher, just above the rectangle bottom.
                var y = rect.Bottom - 1;
                DrawWavyLine(drawingContext, rect.Left, rect.Right, y);
            }
        }
    }

    private static void DrawWavyLine(DrawingContext dc, double startX, double endX, double y)
    {
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            ctx.BeginFigure(new Point(startX, y), false, false);
            var step = 2.0;
            var amplitude = 2.0;
            // Makes a zigzag with 2 px steps that starts on the baseline and rises first; it can
            // end up to 2 px short of endX.
            bool up = true;
            for (double x = startX + step; x < endX; x += step)
            {
                ctx.LineTo(new Point(x, y + (up ? -amplitude : 0)), true, false);
                up = !up;
            }
        }
        geom.Freeze();
        dc.DrawGeometry(null, SpellingPen, geom);
    }

    public SpellCheckErrorMarker()
    {
    }

    public SpellingIssue? GetIssueAtOffset(int offset)
    {
        foreach (var issue in _issues)
        {
            // Returns the first issue in list order whose range [Offset, Offset+Length) holds the
            // offset; zero-length issues never match.
            if (offset >= issue.Offset && offset < issue.Offset + issue.Length)
                return issue;
        }
        return null;
    }
}
