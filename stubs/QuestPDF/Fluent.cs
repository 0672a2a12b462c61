// Stand-in for the QuestPDF package (not served), written from TorreTix's callers (ResumePdfExportService).
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    public static Document Create(Action<IDocumentContainer> handler) => throw new NotImplementedException();

    public void GeneratePdf(string filePath) => throw new NotImplementedException();

    public byte[] GeneratePdf() => throw new NotImplementedException();
}

public sealed class PageDescriptor
{
    public void Size(PageSize pageSize) => throw new NotImplementedException();

    public void MarginHorizontal(float value, Unit unit) => throw new NotImplementedException();

    public void MarginVertical(float value, Unit unit) => throw new NotImplementedException();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => throw new NotImplementedException();

    public IContainer Content() => throw new NotImplementedException();
}

public sealed class ColumnDescriptor
{
    public void Spacing(float value) => throw new NotImplementedException();

    public IContainer Item() => throw new NotImplementedException();
}

public sealed class RowDescriptor
{
    public IContainer RelativeItem(float size) => throw new NotImplementedException();

    public IContainer ConstantItem(float size) => throw new NotImplementedException();
}

public sealed class TextDescriptor
{
    public TextSpanDescriptor Span(string text) => throw new NotImplementedException();
}

public sealed class TextSpanDescriptor
{
    public TextSpanDescriptor Bold() => throw new NotImplementedException();
}

public sealed class TextBlockDescriptor
{
    public TextBlockDescriptor Bold() => throw new NotImplementedException();

    public TextBlockDescriptor FontSize(float value) => throw new NotImplementedException();

    public TextBlockDescriptor LetterSpacing(float value) => throw new NotImplementedException();
}

public static class ContainerExtensions
{
    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) => throw new NotImplementedException();

    public static void Row(this IContainer container, Action<RowDescriptor> handler) => throw new NotImplementedException();

    public static TextBlockDescriptor Text(this IContainer container, string text) => throw new NotImplementedException();

    public static void Text(this IContainer container, Action<TextDescriptor> content) => throw new NotImplementedException();

    public static IContainer AlignCenter(this IContainer container) => throw new NotImplementedException();

    public static IContainer AlignRight(this IContainer container) => throw new NotImplementedException();

    public static IContainer PaddingVertical(this IContainer container, float value) => throw new NotImplementedException();

    public static IContainer PaddingTop(this IContainer container, float value) => throw new NotImplementedException();

    public static IContainer PaddingBottom(this IContainer container, float value) => throw new NotImplementedException();

    public static IContainer PaddingLeft(this IContainer container, float value) => throw new NotImplementedException();

    public static IContainer BorderBottom(this IContainer container, float value) => throw new NotImplementedException();

    public static IContainer BorderColor(this IContainer container, string color) => throw new NotImplementedException();
}
