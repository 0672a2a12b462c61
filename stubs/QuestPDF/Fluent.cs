// Stand-in for the QuestPDF package (not served), written from TorreTix's callers (ResumePdfExportService).
// The fluent calls build a tree of layout elements (Layout.cs); GeneratePdf lays it out and draws it with PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> _pages = [];

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(new DocumentContainer(document._pages));
        return document;
    }

    public void GeneratePdf(string filePath)
    {
        using var pdf = Render();
        pdf.Save(filePath);
    }

    public byte[] GeneratePdf()
    {
        using var pdf = Render();
        using var stream = new MemoryStream();
        pdf.Save(stream, false);
        return stream.ToArray();
    }

    private PdfDocument Render()
    {
        InstalledFonts.EnsureResolver();
        var pdf = new PdfDocument();
        foreach (var page in _pages)
            page.Render(pdf);
        return pdf;
    }

    private sealed class DocumentContainer(List<PageDescriptor> pages) : IDocumentContainer
    {
        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            pages.Add(page);
        }
    }
}

public sealed class PageDescriptor
{
    private const float PointsPerInch = 72;
    /// <summary>
    /// Pages default to US Letter here, where QuestPDF defaults to A4.
    /// </summary>
    private PageSize _size = PageSizes.Letter;
    private float _marginHorizontal;
    private float _marginVertical;
    private TextStyle _style = new();
    private readonly Container _content = new();

    internal PageDescriptor() { }

    public void Size(PageSize pageSize) => _size = pageSize;

    /// <summary>
    /// The unit argument is ignored in both margin setters and the value is always read as inches,
    /// so MarginHorizontal(36, Unit.Point) gives 2592 points. QuestPDF converts by the unit given.
    /// </summary>
    public void MarginHorizontal(float value, Unit unit) => _marginHorizontal = value * PointsPerInch;

    public void MarginVertical(float value, Unit unit) => _marginVertical = value * PointsPerInch;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(_style);

    public IContainer Content() => _content;

    /// <summary>Lays the content out at the page's width and flows its slices over as many pages as they need.</summary>
    internal void Render(PdfDocument pdf)
    {
        using var measure = XGraphics.CreateMeasureContext(new XSize(_size.Width, _size.Height),
            XGraphicsUnit.Point, XPageDirection.Downwards);
        var context = new LayoutContext(measure, new FontCache(), _style, TextAlign.Left);
        var slices = _content.Layout(_size.Width - 2 * _marginHorizontal, context).ToList();

        double top = _marginVertical, bottom = _size.Height - _marginVertical;
        XGraphics? graphics = null;
        double y = 0;
        void NewPage()
        {
            graphics?.Dispose();
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(_size.Width);
            page.Height = XUnit.FromPoint(_size.Height);
            graphics = XGraphics.FromPdfPage(page);
            y = top;
        }

        NewPage();
        foreach (var slice in slices)
        {
            // A slice taller than the space between the margins is still drawn on a fresh page and
            // runs past the bottom margin, where QuestPDF stops with a layout exception.
            if (y + slice.Height > bottom && y > top)
            {
                NewPage();
                if (slice.Draw is null)
                    continue; // empty space is not carried over to the next page
            }
            slice.Draw?.Invoke(graphics!, _marginHorizontal, y);
            y += slice.Height;
        }
        graphics?.Dispose();
    }
}

public sealed class ColumnDescriptor
{
    private readonly ColumnElement _column;

    internal ColumnDescriptor(ColumnElement column) => _column = column;

    public void Spacing(float value) => _column.Spacing = value;

    public IContainer Item()
    {
        var item = new Container();
        _column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    private readonly RowElement _row;

    internal RowDescriptor(RowElement row) => _row = row;

    public IContainer RelativeItem(float size) => Add(size, relative: true);

    public IContainer ConstantItem(float size) => Add(size, relative: false);

    private Container Add(float size, bool relative)
    {
        var item = new Container();
        _row.Items.Add(new RowItem(item, size, relative));
        return item;
    }
}

public sealed class TextDescriptor
{
    private readonly TextElement _text;

    internal TextDescriptor(TextElement text) => _text = text;

    public TextSpanDescriptor Span(string text)
    {
        var span = new TextSpan(text);
        _text.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly TextSpan _span;

    internal TextSpanDescriptor(TextSpan span) => _span = span;

    public TextSpanDescriptor Bold()
    {
        _span.Style = _span.Style with { IsBold = true };
        return this;
    }
}

public sealed class TextBlockDescriptor
{
    private readonly TextElement _text;

    internal TextBlockDescriptor(TextElement text) => _text = text;

    public TextBlockDescriptor Bold() => Change(_text.Style with { IsBold = true });

    public TextBlockDescriptor FontSize(float value) => Change(_text.Style with { Size = value });

    /// <summary>Extra space after each character, as a fraction of the font size.</summary>
    public TextBlockDescriptor LetterSpacing(float value) => Change(_text.Style with { Spacing = value });

    private TextBlockDescriptor Change(TextStyle style)
    {
        _text.Style = style;
        return this;
    }
}

public static class ContainerExtensions
{
    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) =>
        handler(new ColumnDescriptor(Slot(container).Set(new ColumnElement())));

    public static void Row(this IContainer container, Action<RowDescriptor> handler) =>
        handler(new RowDescriptor(Slot(container).Set(new RowElement())));

    public static TextBlockDescriptor Text(this IContainer container, string text)
    {
        var element = Slot(container).Set(new TextElement());
        element.Spans.Add(new TextSpan(text));
        return new TextBlockDescriptor(element);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> content) =>
        content(new TextDescriptor(Slot(container).Set(new TextElement())));

    public static IContainer AlignCenter(this IContainer container) =>
        Slot(container).Set(new AlignElement(TextAlign.Center)).Inner;

    public static IContainer AlignRight(this IContainer container) =>
        Slot(container).Set(new AlignElement(TextAlign.Right)).Inner;

    public static IContainer PaddingVertical(this IContainer container, float value) =>
        Slot(container).Set(new PaddingElement { Top = value, Bottom = value }).Inner;

    public static IContainer PaddingTop(this IContainer container, float value) =>
        Slot(container).Set(new PaddingElement { Top = value }).Inner;

    public static IContainer PaddingBottom(this IContainer container, float value) =>
        Slot(container).Set(new PaddingElement { Bottom = value }).Inner;

    public static IContainer PaddingLeft(this IContainer container, float value) =>
        Slot(container).Set(new PaddingElement { Left = value }).Inner;

    public static IContainer BorderBottom(this IContainer container, float value) =>
        Slot(container).Set(new BorderElement { Thickness = value }).Inner;

    /// <summary>Colours the border whose inside this container is.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (Slot(container).Owner is BorderElement border)
            border.Color = color;
        return container;
    }

    private static Container Slot(IContainer container) => (Container)container;
}
