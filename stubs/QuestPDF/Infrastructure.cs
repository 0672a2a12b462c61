// Stand-in for the QuestPDF package (not served), written from TorreTix's callers (ResumePdfExportService).
namespace QuestPDF.Infrastructure;

public enum LicenseType
{
    Community
}

public enum Unit
{
    Inch
}

/// <summary>A slot of the layout that takes one child: a decoration, a column, a row or text.</summary>
public interface IContainer
{
}

public interface IDocumentContainer
{
    void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
}

/// <summary>Text properties; each setter returns a changed copy. Unset values come from the enclosing style.</summary>
public sealed record TextStyle
{
    internal float? Size { get; init; }
    internal bool? IsBold { get; init; }
    internal float? Spacing { get; init; }

    public TextStyle FontSize(float value) => this with { Size = value };
}
