// Stand-in for ICSharpCode.AvalonEdit.Rendering (not served), written from TorreTix's calls.
// No text is laid out or drawn here: the view holds its renderers and transformers, has no
// visual lines, and the geometry helpers find no rectangles.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public class TextView : FrameworkElement
{
    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();
    public IList<IVisualLineTransformer> LineTransformers { get; } = new List<IVisualLineTransformer>();
    public TextDocument Document { get; internal set; } = null!;
    public ReadOnlyCollection<VisualLine> VisualLines { get; } = new List<VisualLine>().AsReadOnly();

    public void InvalidateLayer(KnownLayer knownLayer) => InvalidateVisual();

    public void Redraw() => InvalidateVisual();

    public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPositionMode) => new(0, 0);
}

public class VisualLine
{
    internal VisualLine(DocumentLine firstDocumentLine) => FirstDocumentLine = firstDocumentLine;

    public DocumentLine FirstDocumentLine { get; }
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
    protected ITextRunConstructionContext CurrentContext { get; private set; } = null!;

    protected abstract void ColorizeLine(DocumentLine line);

    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
    {
    }
}

public class VisualLineElement
{
    internal VisualLineElement()
    {
    }

    public VisualLineElementTextRunProperties TextRunProperties { get; } = new();
}

public class VisualLineElementTextRunProperties
{
    internal VisualLineElementTextRunProperties()
    {
    }

    public void SetForegroundBrush(Brush foregroundBrush)
    {
    }
}

public class BackgroundGeometryBuilder
{
    public bool AlignToWholePixels { get; set; }
    public double CornerRadius { get; set; }

    public void AddSegment(TextView textView, ISegment segment)
    {
    }

    public Geometry? CreateGeometry() => null;

    public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment, bool extendToFullWidthAtLineEnd = false)
        => Enumerable.Empty<Rect>();
}
