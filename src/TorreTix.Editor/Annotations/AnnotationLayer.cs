/*
 * Draws review annotations over an AvalonEdit view. UpdateAnnotations turns each unresolved,
 * non-empty annotation into a document-tracked segment and must run before anything shows, since
 * the layer starts empty. Draw then picks an insert, delete or comment style for each segment from
 * its type. GetSegmentAtOffset maps an offset back to a segment and its annotation id. Brushes and
 * pens are static and frozen, so every instance shares them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using TorreTix.Core.Services;

namespace TorreTix.Editor.Annotations;

/// <summary>
/// A custom AvalonEdit background renderer that paints inline, non-destructive
/// annotation indicators over <see cref="AnnotationSegment"/> ranges:
/// insertions get a tinted background plus an underline, deletions a
/// strikethrough, and comments a highlight plus a small comment "bubble" marker.
/// </summary>
public class AnnotationLayer : IBackgroundRenderer
{
    private static readonly Brush InsertBackground = new SolidColorBrush(Color.FromArgb(0x33, 0x4C, 0xAF, 0x50));
    private static readonly Pen InsertPen = MakePen(Color.FromRgb(0x2E, 0x7D, 0x32), 1.5);
    private static readonly Pen DeletePen = MakePen(Color.FromRgb(0xC6, 0x28, 0x28), 1.5);
    private static readonly Brush CommentBackground = new SolidColorBrush(Color.FromArgb(0x35, 0xFF, 0xC1, 0x07));
    private static readonly Brush CommentBubbleFill = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));
    private static readonly Pen CommentBubbleStroke = MakePen(Color.FromRgb(0xB2, 0x88, 0x04), 1.0);

    /// <summary>
    /// Built on the document so AvalonEdit shifts segment offsets as text is inserted or removed,
    /// keeping marks on the same words between updates.
    /// </summary>
    private readonly TextSegmentCollection<AnnotationSegment> _segments;

    static AnnotationLayer()
    {
        InsertBackground.Freeze();
        CommentBackground.Freeze();
        CommentBubbleFill.Freeze();
    }

    /// <summary>
    /// Freezes the brush before wrapping it, then the pen, matching the brushes frozen in the
    /// static constructor.
    /// </summary>
    private static Pen MakePen(Color color, double thickness)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var pen = new Pen(brush, thickness);
        pen.Freeze();
        return pen;
    }

    public AnnotationLayer(TextDocument document)
    {
        _segments = new TextSegmentCollection<AnnotationSegment>(document);
    }

    /// <summary>
    /// The selection layer sits beneath the text layer, so fills are painted behind the glyphs.
    /// </summary>
    public KnownLayer Layer => KnownLayer.Selection;

    /// <summary>
    /// Replaces the current annotation set with <paramref name="annotations"/>.
    /// Resolved annotations are skipped; everything else is rendered.
    /// </summary>
    public void UpdateAnnotations(IEnumerable<EditorAnnotation> annotations)
    {
        // Enumerates a copy so removal does not change the collection being walked.
        foreach (var old in _segments.ToList())
            _segments.Remove(old);

        foreach (var annotation in annotations)
        {
            // Zero or negative lengths are dropped along with resolved ones, so an annotation made
            // from an empty selection never shows.
            if (annotation.RangeLength <= 0 || annotation.IsResolved)
                continue;

            _segments.Add(new AnnotationSegment
            {
                StartOffset = annotation.RangeStart,
                Length = annotation.RangeLength,
                AnnotationId = annotation.Id,
                Type = annotation.Type,
            });
        }
    }

    public AnnotationSegment? GetSegmentAtOffset(int offset)
    {
        // Returns the first segment AvalonEdit finds containing the offset, with the end offset
        // counting as inside. Where segments overlap only one is returned, and null comes back
        // when none covers it.
        foreach (var segment in _segments.FindSegmentsContaining(offset))
            return segment;
        return null;
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (_segments.Count == 0)
            return;

        var document = textView.Document;
        if (document == null)
            return;

        foreach (var segment in _segments)
        {
            // Segments reaching past the text end are skipped, not clipped.
            if (segment.StartOffset < 0 || segment.EndOffset > document.TextLength)
                continue;

            // Types other than the three handled draw nothing.
            switch (segment.Type)
            {
                case AnnotationType.Insert:
                    DrawInsert(textView, drawingContext, segment);
                    break;
                case AnnotationType.Delete:
                    DrawDelete(textView, drawingContext, segment);
                    break;
                case AnnotationType.Comment:
                    DrawComment(textView, drawingContext, segment);
                    break;
            }
        }
    }

    private static void DrawInsert(TextView textView, DrawingContext dc, AnnotationSegment seg)
    {
        var builder = new BackgroundGeometryBuilder
        {
            AlignToWholePixels = true,
            CornerRadius = 1
        };
        builder.AddSegment(textView, seg);
        var geometry = builder.CreateGeometry();
        if (geometry != null)
            dc.DrawGeometry(InsertBackground, null, geometry);

        // There is one rectangle per visual line the segment covers, so a two-line insertion gets
        // two underlines, each one unit above its rectangle's bottom.
        foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, seg))
        {
            var y = rect.Bottom - 1;
            dc.DrawLine(InsertPen, new Point(rect.Left, y), new Point(rect.Right, y));
        }
    }

    private static void DrawDelete(TextView textView, DrawingContext dc, AnnotationSegment seg)
    {
        // Deletions get no fill, only a line through the vertical middle of each rectangle; a
        // rectangle from 10 to 26 puts it at 18.
        foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, seg))
        {
            var y = (rect.Top + rect.Bottom) / 2.0;
            dc.DrawLine(DeletePen, new Point(rect.Left, y), new Point(rect.Right, y));
        }
    }

    private static void DrawComment(TextView textView, DrawingContext dc, AnnotationSegment seg)
    {
        var builder = new BackgroundGeometryBuilder
        {
            AlignToWholePixels = true,
            CornerRadius = 1
        };
        builder.AddSegment(textView, seg);
        var geometry = builder.CreateGeometry();
        if (geometry != null)
            dc.DrawGeometry(CommentBackground, null, geometry);

        var rects = BackgroundGeometryBuilder.GetRectsForSegment(textView, seg).ToList();
        if (rects.Count == 0)
            return;

        // Draw a small comment "bubble" dot at the vertical middle of the first
        // rect, just after the annotated range.
        var first = rects[0];
        // The first rectangle ends where the range's part on its first line ends, so for a
        // multi-line comment the dot sits after that line, not after the whole range. With radius
        // 3.5 it spans 2.5 to 9.5 units right of that edge.
        var center = new Point(first.Right + 6, (first.Top + first.Bottom) / 2.0);
        dc.DrawEllipse(CommentBubbleFill, CommentBubbleStroke, center, 3.5, 3.5);
    }
}

/// <summary>
/// A <see cref="TextSegment"/> carrying the id and kind of the annotation it
/// represents, so the layer and the editor control can hit-test rendered ranges.
/// </summary>
public class AnnotationSegment : TextSegment
{
    /// <summary>
    /// Copied from the annotation when the segment is made and init-only, so moving the segment
    /// does not change it.
    /// </summary>
    public int AnnotationId { get; init; }
    public AnnotationType Type { get; init; }
}
