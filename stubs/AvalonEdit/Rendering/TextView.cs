// Stand-in for ICSharpCode.AvalonEdit.Rendering (not served), written from TorreTix's calls.
// Each document line is laid out as one FormattedText in the editor's font, wrapped to the view's
// width when the editor wraps; the lines in the scroll viewport are drawn with their line numbers,
// the selection, the caret and the background renderers (by layer), after every line transformer
// has coloured them. Positions and segment rectangles are answered from that layout.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Rendering;

public class TextView : FrameworkElement, ITextRunConstructionContext
{
    private const double CaretWidth = 1;
    private const double LineNumbersGap = 12;
    private static readonly Brush SelectionBrush = Freeze(new SolidColorBrush(SystemColors.HighlightColor) { Opacity = 0.4 });

    private readonly TextArea _textArea;
    private TextDocument _document = null!;
    private List<VisualLine>? _lines;
    private double _wrapWidth = double.PositiveInfinity;
    private double _textLeft;
    private Typeface _typeface = null!;
    private double _fontSize;
    private double _pixelsPerDip = 1;
    private bool _showLineNumbers;
    private Brush? _lineNumbersForeground;

    internal TextView(TextArea textArea) => _textArea = textArea;

    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();
    public IList<IVisualLineTransformer> LineTransformers { get; } = new List<IVisualLineTransformer>();

    public TextDocument Document
    {
        get => _document;
        internal set
        {
            _document = value;
            InvalidateLayout();
        }
    }

    /// <summary>The lines in the scroll viewport, top first.</summary>
    public ReadOnlyCollection<VisualLine> VisualLines => VisibleLines().AsReadOnly();

    internal ScrollViewer? ScrollOwner { get; set; }

    internal bool ShowLineNumbers
    {
        get => _showLineNumbers;
        set
        {
            _showLineNumbers = value;
            InvalidateLayout();
        }
    }

    internal Brush? LineNumbersForeground
    {
        get => _lineNumbersForeground;
        set
        {
            _lineNumbersForeground = value;
            InvalidateVisual();
        }
    }

    public void InvalidateLayer(KnownLayer knownLayer) => InvalidateVisual();

    public void Redraw() => InvalidateVisual();

    public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPositionMode)
        => GetCaretRect(_document.GetOffset(position.Location)).TopLeft;

    /// <summary>Where the caret stands at an offset, in this view's coordinates.</summary>
    internal Rect GetCaretRect(int offset)
    {
        var line = LineOf(_document.GetLineByOffset(offset).LineNumber);
        int column = offset - line.FirstDocumentLine.Offset;
        bool atEnd = column == line.FirstDocumentLine.Length;
        var box = line.FirstDocumentLine.Length == 0 ? Rect.Empty : CharBox(line, atEnd ? column - 1 : column);
        if (box.IsEmpty)
            return new Rect(_textLeft, line.Top, CaretWidth, line.Height);
        return new Rect(atEnd ? box.Right : box.Left, box.Top, CaretWidth, box.Height);
    }

    /// <summary>The line and column under a point of this view, or null below or above the text.</summary>
    internal TextViewPosition? GetPosition(Point point)
    {
        var lines = Layout();
        if (point.Y < 0 || point.Y >= lines[^1].Top + lines[^1].Height)
            return null;
        var line = LineAt(point.Y);
        return new TextViewPosition(line.FirstDocumentLine.LineNumber, ColumnAt(line, point) + 1);
    }

    /// <summary>The offset nearest to a point; points above or below the text go to its first or last line.</summary>
    internal int GetOffsetFromPoint(Point point)
    {
        var line = LineAt(point.Y);
        return line.FirstDocumentLine.Offset + ColumnAt(line, point);
    }

    /// <summary>The rectangles a text range covers on the lines in view, one per wrapped row.</summary>
    internal IEnumerable<Rect> GetRects(int offset, int length)
    {
        foreach (var line in VisibleLines())
        {
            var documentLine = line.FirstDocumentLine;
            int start = Math.Max(offset, documentLine.Offset);
            int end = Math.Min(offset + length, documentLine.EndOffset);
            for (int column = start - documentLine.Offset; column < end - documentLine.Offset;)
            {
                // From the first character of the rest to the last one on the same row.
                var first = CharBox(line, column);
                int low = column, high = end - documentLine.Offset - 1;
                while (low < high)
                {
                    int middle = (low + high + 1) / 2;
                    if (CharBox(line, middle).Top < first.Top + first.Height / 2)
                        low = middle;
                    else
                        high = middle - 1;
                }
                if (!first.IsEmpty)
                    yield return new Rect(first.Left, first.Top, Math.Max(0, CharBox(line, low).Right - first.Left), first.Height);
                column = low + 1;
            }
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (availableSize.Width != _wrapWidth)
        {
            _wrapWidth = availableSize.Width;
            _lines = null;
        }
        var lines = Layout();
        double width = double.IsInfinity(_wrapWidth)
            ? _textLeft + lines.Max(line => line.Text.WidthIncludingTrailingWhitespace) + CaretWidth
            : _wrapWidth;
        return new Size(width, lines[^1].Top + lines[^1].Height);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == TextElement.FontFamilyProperty || e.Property == TextElement.FontSizeProperty
            || e.Property == TextElement.ForegroundProperty)
            InvalidateLayout();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // A transparent fill, so clicks below the text still reach the text area.
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        DrawRenderers(KnownLayer.Background, drawingContext);

        var selection = new BackgroundGeometryBuilder();
        selection.AddSegment(this, new TextSegment { StartOffset = _textArea.SelectionStart, Length = _textArea.SelectionLength });
        if (selection.CreateGeometry() is { } selectionGeometry)
            drawingContext.DrawGeometry(SelectionBrush, null, selectionGeometry);
        DrawRenderers(KnownLayer.Selection, drawingContext);

        var foreground = TextElement.GetForeground(this);
        foreach (var line in VisibleLines())
        {
            line.Text.SetForegroundBrush(foreground);
            foreach (var transformer in LineTransformers.OfType<DocumentColorizingTransformer>())
                transformer.Colorize(this, line);
            drawingContext.DrawText(line.Text, new Point(_textLeft, line.Top));
            if (_showLineNumbers)
            {
                var number = Format(line.FirstDocumentLine.LineNumber.ToString(CultureInfo.CurrentCulture), _lineNumbersForeground ?? foreground);
                drawingContext.DrawText(number, new Point(_textLeft - LineNumbersGap - number.Width, line.Top));
            }
        }

        if (_textArea.IsKeyboardFocused)
            drawingContext.DrawRectangle(foreground, null, GetCaretRect(_textArea.Caret.Offset));
    }

    private void DrawRenderers(KnownLayer layer, DrawingContext drawingContext)
    {
        foreach (var renderer in BackgroundRenderers.Where(renderer => renderer.Layer == layer))
            renderer.Draw(this, drawingContext);
    }

    /// <summary>Lays the lines out again before they are next used (the text area calls it on every change of the text).</summary>
    internal void InvalidateLayout()
    {
        _lines = null;
        InvalidateMeasure();
        InvalidateVisual();
    }

    // Every document line laid out, top to bottom; rebuilt after a change of text, font or width.
    private List<VisualLine> Layout()
    {
        if (_lines != null)
            return _lines;
        _typeface = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        _fontSize = TextElement.GetFontSize(this);
        _pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var foreground = TextElement.GetForeground(this);
        var documentLines = _document.Lines;
        _textLeft = CaretWidth + (_showLineNumbers
            ? Format(documentLines.Count.ToString(CultureInfo.CurrentCulture), foreground).Width + 2 * LineNumbersGap
            : 0);
        double lineHeight = _typeface.FontFamily.LineSpacing * _fontSize;

        var lines = new List<VisualLine>(documentLines.Count);
        double top = 0;
        foreach (var documentLine in documentLines)
        {
            var text = Format(_document.GetText(documentLine.Offset, documentLine.Length), foreground);
            if (!double.IsInfinity(_wrapWidth))
                text.MaxTextWidth = Math.Max(1, _wrapWidth - _textLeft - CaretWidth);
            var line = new VisualLine(documentLine, text, top, Math.Max(text.Height, lineHeight));
            lines.Add(line);
            top += line.Height;
        }
        return _lines = lines;
    }

    private FormattedText Format(string text, Brush foreground)
        => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, _typeface, _fontSize, foreground, _pixelsPerDip);

    private VisualLine LineOf(int lineNumber) => Layout()[lineNumber - 1];

    private VisualLine LineAt(double y) => Layout()[LineIndexAt(y)];

    // The index of the line at a height, clamped to the first and last line.
    private int LineIndexAt(double y)
    {
        var lines = Layout();
        int low = 0, high = lines.Count - 1;
        while (low < high)
        {
            int middle = (low + high + 1) / 2;
            if (lines[middle].Top <= y)
                low = middle;
            else
                high = middle - 1;
        }
        return low;
    }

    private List<VisualLine> VisibleLines()
    {
        if (ScrollOwner is not { ViewportHeight: > 0 } scroll)
            return [];
        double top = scroll.VerticalOffset, bottom = top + scroll.ViewportHeight;
        var lines = Layout();
        var visible = new List<VisualLine>();
        for (int index = LineIndexAt(top); index < lines.Count && lines[index].Top < bottom; index++)
            visible.Add(lines[index]);
        return visible;
    }

    // The column before which a point falls: characters run left to right and row by row, so
    // a binary search finds the first one that stands after the point.
    private int ColumnAt(VisualLine line, Point point)
    {
        int low = 0, high = line.FirstDocumentLine.Length;
        while (low < high)
        {
            int middle = (low + high) / 2;
            var box = CharBox(line, middle);
            bool before = box.IsEmpty || point.Y >= box.Bottom || (point.Y >= box.Top && point.X >= box.Left + box.Width / 2);
            if (before)
                low = middle + 1;
            else
                high = middle;
        }
        return low;
    }

    // The box of one character of a line, in this view's coordinates.
    private Rect CharBox(VisualLine line, int column)
        => line.Text.BuildHighlightGeometry(new Point(_textLeft, line.Top), column, 1)?.Bounds ?? Rect.Empty;

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}

public class VisualLine
{
    internal VisualLine(DocumentLine firstDocumentLine, FormattedText text, double top, double height)
    {
        FirstDocumentLine = firstDocumentLine;
        Text = text;
        Top = top;
        Height = height;
    }

    public DocumentLine FirstDocumentLine { get; }
    internal FormattedText Text { get; }
    internal double Top { get; }
    internal double Height { get; }
}

public enum VisualYPosition
{
    LineTop
}

public enum KnownLayer
{
    Background,
    Selection
}

public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }

    void Draw(TextView textView, DrawingContext drawingContext);
}

public interface IVisualLineTransformer
{
}

public interface ITextRunConstructionContext
{
    TextDocument Document { get; }
}

public abstract class DocumentColorizingTransformer : IVisualLineTransformer
{
    private VisualLine? _line;

    protected ITextRunConstructionContext CurrentContext { get; private set; } = null!;

    protected abstract void ColorizeLine(DocumentLine line);

    /// <summary>Runs <see cref="ColorizeLine"/> on a line about to be drawn.</summary>
    internal void Colorize(ITextRunConstructionContext context, VisualLine line)
    {
        CurrentContext = context;
        _line = line;
        try
        {
            ColorizeLine(line.FirstDocumentLine);
        }
        finally
        {
            _line = null;
        }
    }

    /// <summary>Hands the part of the line being coloured that lies in [startOffset, endOffset) to the action.</summary>
    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
    {
        if (_line == null)
            return;
        int lineStart = _line.FirstDocumentLine.Offset;
        int start = Math.Max(startOffset, lineStart);
        int end = Math.Min(endOffset, _line.FirstDocumentLine.EndOffset);
        if (end > start)
            action(new VisualLineElement(new VisualLineElementTextRunProperties(_line.Text, start - lineStart, end - start)));
    }
}

public class VisualLineElement
{
    internal VisualLineElement(VisualLineElementTextRunProperties textRunProperties) => TextRunProperties = textRunProperties;

    public VisualLineElementTextRunProperties TextRunProperties { get; }
}

public class VisualLineElementTextRunProperties
{
    private readonly FormattedText _text;
    private readonly int _start;
    private readonly int _length;

    internal VisualLineElementTextRunProperties(FormattedText text, int start, int length)
    {
        _text = text;
        _start = start;
        _length = length;
    }

    public void SetForegroundBrush(Brush foregroundBrush) => _text.SetForegroundBrush(foregroundBrush, _start, _length);
}

public class BackgroundGeometryBuilder
{
    private readonly List<Rect> _rects = new();

    public bool AlignToWholePixels { get; set; }
    public double CornerRadius { get; set; }

    public void AddSegment(TextView textView, ISegment segment) => _rects.AddRange(GetRectsForSegment(textView, segment));

    /// <summary>The added rectangles, corners rounded by CornerRadius; null when none of them is in view.</summary>
    public Geometry? CreateGeometry()
    {
        if (_rects.Count == 0)
            return null;
        var geometry = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var rect in _rects)
        {
            var area = AlignToWholePixels
                ? new Rect(new Point(Math.Floor(rect.Left), Math.Floor(rect.Top)), new Point(Math.Ceiling(rect.Right), Math.Ceiling(rect.Bottom)))
                : rect;
            geometry.Children.Add(new RectangleGeometry(area, CornerRadius, CornerRadius));
        }
        return geometry;
    }

    /// <summary>The rectangles the segment covers on the lines in view, one per wrapped row. A line's
    /// rectangle ends where its text ends (extendToFullWidthAtLineEnd is not applied).</summary>
    public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment, bool extendToFullWidthAtLineEnd = false)
        => textView.GetRects(segment.Offset, segment.Length);
}
