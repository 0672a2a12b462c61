/*
 * Draws underlines beneath grammar issues supplied through UpdateIssues, on the selection layer.
 * Each issue that fits inside the document is split by BackgroundGeometryBuilder into one
 * rectangle per visual line piece. Each rectangle then gets either a flat line in a rule-specific
 * colour, for Info severity, or a dotted wavy line for any other severity. GetIssueAtOffset
 * searches the same stored list, so hit testing agrees with what is drawn.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using TorreTix.Core.Enums;
using TorreTix.Core.Models;

namespace TorreTix.Editor.Grammar;

public class GrammarErrorMarker : IBackgroundRenderer
{
    private IReadOnlyList<GrammarIssue> _issues = Array.Empty<GrammarIssue>();

    private static readonly Pen ErrorPen;
    private static readonly Pen AdverbPen;
    private static readonly Pen LongSentencePen;
    private static readonly Pen ComplexWordPen;
    private static readonly Pen PassiveInfoPen;
    private static readonly Pen DefaultInfoPen;

    static GrammarErrorMarker()
    {
        ErrorPen = MakePen(Color.FromRgb(0x44, 0x8A, 0xFF), 1.0, DashStyles.Dot);
        AdverbPen = MakePen(Color.FromRgb(0x2E, 0x9B, 0xFF), 2.0);
        LongSentencePen = MakePen(Color.FromRgb(0xE3, 0xC4, 0x4F), 2.0);
        ComplexWordPen = MakePen(Color.FromRgb(0xA9, 0x6B, 0xFF), 2.0);
        PassiveInfoPen = MakePen(Color.FromRgb(0xE5, 0x4B, 0x4B), 2.0);
        DefaultInfoPen = MakePen(Color.FromRgb(0x9A, 0x9A, 0x9A), 1.0);
    }

    /// <summary>
    /// Freezes both the brush and the pen, which makes them read-only so one static instance can be
    /// reused by every draw call.
    /// </summary>
    private static Pen MakePen(Color color, double thickness, DashStyle? dash = null)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var pen = new Pen(brush, thickness);
        if (dash != null) pen.DashStyle = dash;
        pen.Freeze();
        return pen;
    }

    public KnownLayer Layer => KnownLayer.Selection;

    public void UpdateIssues(IReadOnlyList<GrammarIssue> issues)
    {
        _issues = issues;
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // The stored list must not be null, since its Count is read here; an empty list draws
        // nothing.
        if (_issues.Count == 0) return;

        foreach (var issue in _issues)
        {
            // Issues whose range ends past the current text length are skipped instead of being
            // passed to the geometry builder.
            if (issue.Offset < 0 || issue.Offset + issue.Length > textView.Document.TextLength) continue;

            var segment = new TextSegment { StartOffset = issue.Offset, Length = issue.Length };
            var rects = BackgroundGeometryBuilder.GetRectsForSegment(
                textView, segment, extendToFullWidthAtLineEnd: false);

            foreach (var rect in rects)
            {
                // Sits one pixel above the rectangle bottom; the flat line adds that pixel back,
                // so it lies on the bottom edge.
                var y = rect.Bottom - 1;

                if (issue.Severity == GrammarSeverity.Info)
                {
                    var pen = PenForRule(issue.Rule);
                    DrawFlatLine(drawingContext, rect.Left, rect.Right, y, pen);
                }
                else
                {
                    DrawWavyLine(drawingContext, rect.Left, rect.Right, y, ErrorPen);
                }
            }
        }
    }

    /// <summary>
    /// Any rule not listed here falls back to the grey 1 px pen.
    /// </summary>
    private static Pen PenForRule(GrammarRuleId rule) => rule switch
    {
        GrammarRuleId.Adverb => AdverbPen,
        GrammarRuleId.LongSentence => LongSentencePen,
        GrammarRuleId.ComplexWord => ComplexWordPen,
        GrammarRuleId.PassiveVoice => PassiveInfoPen,
        _ => DefaultInfoPen,
    };

    private static void DrawWavyLine(DrawingContext dc, double startX, double endX, double y, Pen pen)
    {
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            ctx.BeginFigure(new Point(startX, y), false, false);
            var step = 2.0;
            var amplitude = 2.0;
            bool up = true;
            // Points every 2 px alternate between 2 px above the baseline and on it. For startX 10
            // and endX 17 the points are 10 (y), 12 (y-2), 14 (y) and 16 (y-2). The line can stop
            // up to 2 px short of endX, and a span of 2 px or less draws no segment.
            for (double x = startX + step; x < endX; x += step)
            {
                ctx.LineTo(new Point(x, y + (up ? -amplitude : 0)), true, false);
                up = !up;
            }
        }
        geom.Freeze();
        dc.DrawGeometry(null, pen, geom);
    }

    private static void DrawFlatLine(DrawingContext dc, double startX, double endX, double y, Pen pen)
    {
        dc.DrawLine(pen, new Point(startX, y + 1), new Point(endX, y + 1));
    }

    /// <summary>
    /// Given a document offset, return the first grammar issue that covers that offset.
    /// Returns null if none.
    /// </summary>
    public GrammarIssue? GetIssueAtOffset(int offset)
    {
        // List order decides overlaps: the first issue whose half-open range [Offset,
        // Offset+Length) holds the offset wins, and a zero-length issue never matches.
        foreach (var issue in _issues)
        {
            if (offset >= issue.Offset && offset < issue.Offset + issue.Length)
                return issue;
        }
        return null;
    }
}
