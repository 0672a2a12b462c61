// Stand-in for the QuestPDF package (not served), written from TorreTix's callers (ResumePdfExportService).
namespace QuestPDF.Helpers;

/// <summary>A page size in points (1/72 inch).</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize Letter { get; } = new(612, 792);
}

public static class Colors
{
    public static class Grey
    {
        public const string Medium = "#9E9E9E";
    }
}
