/*
 * Init-only PDF page count plus title, author and subject; the text fields default to empty.
 */
namespace TorreTix.Core.Services;

public class PdfMetadata
{
    public int PageCount { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Author { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
}
