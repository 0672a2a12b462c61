/*
 * Resume export formats PDF, DOCX and plain text, with Pdf as the zero default.
 */
namespace TorreTix.Core.Services;

public enum ResumeExportFormat
{
    Pdf,
    Docx,
    PlainText
}
