/*
 * Routes a resume to the exporter for the requested format. PDF goes to the PDF export service,
 * while DOCX and plain text go to the render service, and plain text is then written to the output
 * path here.
 */
using System.IO;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
/// High-level resume export: render a Resume to the chosen format.
/// </summary>
public class ResumeExportService
{
    private readonly ResumeRenderService _renderService;
    private readonly ResumePdfExportService _pdfService;

    public ResumeExportService(ResumeRenderService renderService, ResumePdfExportService pdfService)
    {
        _renderService = renderService;
        _pdfService = pdfService;
    }

    public void Export(Resume resume, ResumeExportFormat format, string outputPath)
    {
        switch (format)
        {
            case ResumeExportFormat.Pdf:
                _pdfService.ExportToPdf(resume, outputPath);
                break;
            case ResumeExportFormat.Docx:
                _renderService.RenderToDocx(resume, outputPath);
                break;
            case ResumeExportFormat.PlainText:
                var text = _renderService.RenderToPlainText(resume);
                // WriteAllText creates the file or replaces an existing one.
                File.WriteAllText(outputPath, text);
                break;
            default:
                // Any format value outside the three handled cases is rejected.
                throw new System.ArgumentOutOfRangeException(nameof(format));
        }
    }
}
