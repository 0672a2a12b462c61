// Stand-in for the QuestPDF package (not served), written from TorreTix's callers (ResumePdfExportService).
// Layout is done here; the PDF itself is written through PDFsharp.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType? License { get; set; }
}
