/*
 * Paints one translucent range over an AvalonEdit text view, holding at most one range, set by
 * SetRange and reset by Clear.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using System.Windows;
using System.Windows.Media;

namespace TorreTix.Editor.AiMarking;

public class AiSelectionHighlighter : IBackgroundRenderer
{
    /// <summary>
    /// -1 marks no range; HasRange and Draw both require a start of 0 or more and a positive
    /// length.
    /// </summary>
    private int _start = -1;
    private int _length;

    private static readonly Brush HighlightBrush = new SolidColorBrush(Color.FromArgb(64, 99, 102, 241));

    static AiSelectionHighlighter()
    {
        HighlightBrush.Freeze();
    }

    public KnownLayer Layer => KnownLayer.Selection;

    public int Start => _start;
    public int Length => _length;
    public bool HasRange => _start >= 0 && _length > 0;

    public void SetRange(int start, int length)
    {
        // No checks here; values that are out of range are simply not drawn.
        _start = start;
        _length = length;
    }

    public void Clear()
    {
        _start = -1;
        _length = 0;
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (_start < 0 || _length <= 0)
            return;

        // A range running past the end of the text, for example after the document shrank, is
        // skipped rather than clipped.
        if (_start + _length > textView.Document.TextLength)
            return;

        var geometryBuilder = new BackgroundGeometryBuilder
        {
            AlignToWholePixels = true,
            CornerRadius = 1
        };
        geometryBuilder.AddSegment(textView, new TextSegment { StartOffset = _start, Length = _length });
        var geometry = geometryBuilder.CreateGeometry();
        if (geometry != null)
            drawingContext.DrawGeometry(HighlightBrush, null, geometry);
    }
}
