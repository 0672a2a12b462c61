/*
 * Six document export formats: plain text, Markdown, HTML, DOCX, PDF and RTF.
 */
namespace TorreTix.Core.Services;

public enum ExportFormat
{
    PlainText,
    Markdown,
    Html,
    Docx,
    Pdf,
    Rtf
}
