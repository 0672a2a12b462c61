/*
 * Plain data classes and records for the editor, PDF tools, social cards and the news reader. They
 * only hold values, with defaults from initializers and no checks.
 */
using TorreTix.Core.Enums;

namespace TorreTix.Core.Models;

/// <summary>A document open in the editor.</summary>
public class DocumentModel
{
    /// <summary>
    /// The full text; Content, FileName and EncodingName all start non-null, with "UTF-8" as the
    /// default encoding name.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    public DocumentType DocumentType { get; set; }

    public string FileName { get; set; } = "Untitled";

    /// <summary>
    /// Null by default while FileName defaults to "Untitled", so a new model has a display name but
    /// no path.
    /// </summary>
    public string? FilePath { get; set; }

    public string EncodingName { get; set; } = "UTF-8";
}

/// <summary>A ready-made document the user can start from.</summary>
public class DocumentTemplate
{
    public string Name { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string Content { get; init; } = string.Empty;

    /// <summary>Segoe MDL2 Assets glyph.</summary>
    public string Icon { get; init; } = string.Empty;

    public DocumentType DocumentType { get; init; }
}

/// <summary>A PDF the user opened recently.</summary>
public class PdfRecentFile
{
    public int Id { get; set; }

    public string FileName { get; set; } = string.Empty;

    public string FilePath { get; set; } = string.Empty;

    public int PageCount { get; set; }

    public long FileSizeBytes { get; set; }

    public DateTime OpenedAt { get; set; }
}

/// <summary>
/// One PDF annotation: its page, kind and text, plus a rectangle given by its left, bottom, right
/// and top edges.
/// </summary>
public sealed record PdfAnnotationInfo(
    int PageNumber,
    string Type,
    string Content,
    double Left,
    double Bottom,
    double Right,
    double Top);

/// <summary>
/// Title defaults to empty and the optional texts to null; the background and text colors have
/// defaults, while AccentHex has none.
/// </summary>
public class SocialCardOptions
{
    public string Title { get; init; } = string.Empty;

    public string? Subtitle { get; init; }

    public string? Author { get; init; }

    public string? BrandText { get; init; }

    /// <summary>Colors as "#RRGGBB".</summary>
    public string BackgroundHex { get; init; } = "#0F172A";

    public string TextHex { get; init; } = "#F8FAFC";

    public string? AccentHex { get; init; }
}

/// <summary>A news, search or encyclopedia item shown in the news reader.</summary>
public sealed record ContentItem(
    string Title,
    string? Description,
    string Url,
    string SourceName,
    string? Author = null,
    DateTime? PublishedAt = null,
    string? ImageUrl = null,
    ContentSourceType Source = ContentSourceType.RssFeed);
