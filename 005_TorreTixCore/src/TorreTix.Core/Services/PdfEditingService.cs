using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PigPdfDocument = UglyToad.PdfPig.PdfDocument;

namespace TorreTix.Core.Services;

public class PdfEditingService
{
    private record struct TextMatch(
        int PageIndex,
        double Left,
        double Bottom,
        double Right,
        double Top,
        string FontName,
        double FontSize);

    static PdfEditingService()
    {
        PdfFontSetup.EnsureInitialized();
    }

    public byte[] MergePdfs(IReadOnlyList<string> filePaths)
    {
        if (filePaths == null || filePaths.Count == 0)
            throw new ArgumentException("At least one file is required.", nameof(filePaths));

        using var outputDocument = new PdfDocument();

        foreach (var filePath in filePaths)
        {
            using var inputDocument = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
            for (int i = 0; i < inputDocument.PageCount; i++)
            {
                outputDocument.AddPage(inputDocument.Pages[i]);
            }
        }

        return SaveToBytes(outputDocument);
    }

    public void MergePdfsToFile(IReadOnlyList<string> filePaths, string outputPath)
    {
        var merged = MergePdfs(filePaths);
        File.WriteAllBytes(outputPath, merged);
    }

    public IReadOnlyList<byte[]> SplitPdf(string filePath)
    {
        using var inputDocument = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
        var results = new List<byte[]>();

        for (int i = 0; i < inputDocument.PageCount; i++)
        {
            using var outputDocument = new PdfDocument();
            outputDocument.AddPage(inputDocument.Pages[i]);
            results.Add(SaveToBytes(outputDocument));
        }

        return results;
    }

    public void SplitPdfToFiles(string filePath, string outputDirectory)
    {
        var pages = SplitPdf(filePath);
        var baseName = Path.GetFileNameWithoutExtension(filePath);

        Directory.CreateDirectory(outputDirectory);

        for (int i = 0; i < pages.Count; i++)
        {
            File.WriteAllBytes(
                Path.Combine(outputDirectory, $"{baseName}_page{i + 1}.pdf"),
                pages[i]);
        }
    }

    public byte[] ExtractPages(string filePath, int startPage, int endPage)
    {
        using var inputDocument = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);

        if (startPage < 1 || endPage > inputDocument.PageCount || startPage > endPage)
            throw new ArgumentOutOfRangeException(
                $"Invalid page range {startPage}-{endPage}. Document has {inputDocument.PageCount} pages.");

        using var outputDocument = new PdfDocument();
        for (int i = startPage - 1; i < endPage; i++)
        {
            outputDocument.AddPage(inputDocument.Pages[i]);
        }

        return SaveToBytes(outputDocument);
    }

    public byte[] RotatePages(string filePath, int degrees, IReadOnlyList<int>? pageNumbers = null)
    {
        using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify);
        var pages = pageNumbers ?? Enumerable.Range(1, document.PageCount).ToList();

        foreach (var pageNum in pages)
        {
            if (pageNum < 1 || pageNum > document.PageCount) continue;
            var index = pageNum - 1;
            var page = document.Pages[index];
            page.Rotate = (page.Rotate + degrees) % 360;
        }

        return SaveToBytes(document);
    }

    public byte[] DeletePages(string filePath, IReadOnlyList<int> pageNumbers)
    {
        using var inputDocument = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);

        var deleteSet = new HashSet<int>(pageNumbers);
        if (Enumerable.Range(1, inputDocument.PageCount).All(deleteSet.Contains))
            throw new InvalidOperationException("Cannot delete all pages from a PDF.");

        using var outputDocument = new PdfDocument();
        for (int i = 0; i < inputDocument.PageCount; i++)
        {
            if (!deleteSet.Contains(i + 1))
                outputDocument.AddPage(inputDocument.Pages[i]);
        }

        return SaveToBytes(outputDocument);
    }

    public byte[] ReorderPages(string filePath, IReadOnlyList<int> newOrder)
    {
        using var inputDocument = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);

        using var outputDocument = new PdfDocument();
        foreach (var pageNum in newOrder)
        {
            if (pageNum < 1 || pageNum > inputDocument.PageCount)
                throw new ArgumentOutOfRangeException($"Page {pageNum} is out of range.");
            outputDocument.AddPage(inputDocument.Pages[pageNum - 1]);
        }

        return SaveToBytes(outputDocument);
    }

    public int GetPageCount(string filePath)
    {
        using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
        return document.PageCount;
    }

    public PdfMetadata GetMetadata(string filePath)
    {
        using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);

        return new PdfMetadata
        {
            Title = document.Info.Title ?? string.Empty,
            Author = document.Info.Author ?? string.Empty,
            Subject = document.Info.Subject ?? string.Empty,
            PageCount = document.PageCount
        };
    }

    public byte[] AddTextWatermark(string filePath, string text, double opacity = 0.3)
    {
        using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify);

        foreach (var page in document.Pages)
        {
            using var gfx = XGraphics.FromPdfPage(page);
            var font = new XFont("Segoe UI", 48);
            var brush = new XSolidBrush(XColor.FromArgb((int)(opacity * 255), 128, 128, 128));

            double width = page.Width.Point;
            double height = page.Height.Point;

            gfx.TranslateTransform(width / 2, height / 2);
            gfx.RotateTransform(-45);

            var size = gfx.MeasureString(text, font);
            gfx.DrawString(text, font, brush, new XPoint(-size.Width / 2, size.Height / 4));
        }

        return SaveToBytes(document);
    }

    public string ExtractText(string filePath)
    {
        using var document = PigPdfDocument.Open(filePath);
        var sb = new StringBuilder();

        foreach (var page in document.GetPages())
        {
            if (sb.Length > 0) sb.AppendLine();
            sb.Append(page.Text);
        }

        return sb.ToString();
    }

    public byte[] FindAndReplaceText(string filePath, string searchText, string replacementText, int? pageNumber = null)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            throw new ArgumentException("Search text cannot be empty.", nameof(searchText));

        var matches = FindTextMatches(filePath, searchText, pageNumber);
        if (matches.Count == 0)
        {
            string scope = pageNumber.HasValue ? $"page {pageNumber}" : "any page";
            throw new InvalidOperationException($"Text \"{searchText}\" was not found on {scope}.");
        }

        using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify);

        foreach (var byPage in matches.GroupBy(m => m.PageIndex))
        {
            var page = document.Pages[byPage.Key];
            double pageHeight = page.Height.Point;
            using var gfx = XGraphics.FromPdfPage(page);

            foreach (var match in byPage)
            {
                var font = new XFont(NormalizeFontName(match.FontName), match.FontSize);
                var topDown = pageHeight - match.Top;
                var textHeight = match.Top - match.Bottom;
                var textWidth = match.Right - match.Left;
                var padding = textHeight * 0.10;

                gfx.DrawRectangle(
                    XBrushes.White,
                    new XRect(
                        match.Left - padding,
                        topDown - padding,
                        textWidth + padding * 2,
                        textHeight + padding * 2));

                double baselineY = topDown + textHeight;
                gfx.DrawString(
                    replacementText,
                    font,
                    XBrushes.Black,
                    new XPoint(match.Left, baselineY));
            }
        }

        return SaveToBytes(document);
    }

    public byte[] RedactText(string filePath, string searchText, int? pageNumber = null)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            throw new ArgumentException("Search text cannot be empty.", nameof(searchText));

        var matches = FindTextMatches(filePath, searchText, pageNumber);
        if (matches.Count == 0)
        {
            string scope = pageNumber.HasValue ? $"page {pageNumber}" : "any page";
            throw new InvalidOperationException($"Text \"{searchText}\" was not found on {scope}.");
        }

        using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify);

        foreach (var byPage in matches.GroupBy(m => m.PageIndex))
        {
            var page = document.Pages[byPage.Key];
            double pageHeight = page.Height.Point;
            using var gfx = XGraphics.FromPdfPage(page);

            foreach (var match in byPage)
            {
                var topDown = pageHeight - match.Top;
                var textHeight = match.Top - match.Bottom;
                var textWidth = match.Right - match.Left;
                var padding = textHeight * 0.15;

                gfx.DrawRectangle(
                    XBrushes.Black,
                    new XRect(
                        match.Left - padding,
                        topDown - padding,
                        textWidth + padding * 2,
                        textHeight + padding * 2));
            }
        }

        return SaveToBytes(document);
    }

    public byte[] AddTextBlock(string filePath, int pageNumber, double x, double y, string text,
        string fontFamily = "Segoe UI", double fontSize = 12)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Text cannot be empty.", nameof(text));

        using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify);
        if (pageNumber < 1 || pageNumber > document.PageCount)
            throw new ArgumentOutOfRangeException(nameof(pageNumber),
                $"Page {pageNumber} is out of range. Document has {document.PageCount} pages.");

        var page = document.Pages[pageNumber - 1];
        using var gfx = XGraphics.FromPdfPage(page);
        var font = new XFont(fontFamily, fontSize);
        gfx.DrawString(text, font, XBrushes.Black, new XPoint(x, y));

        return SaveToBytes(document);
    }

    public byte[] AddHeaderFooter(string filePath, string headerText, string footerText,
        string fontFamily = "Segoe UI", double fontSize = 10)
    {
        using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify);
        int pageCount = document.PageCount;

        for (int i = 0; i < pageCount; i++)
        {
            var page = document.Pages[i];
            double width = page.Width.Point;
            double height = page.Height.Point;
            using var gfx = XGraphics.FromPdfPage(page);
            var font = new XFont(fontFamily, fontSize);
            var brush = new XSolidBrush(XColor.FromArgb(255, 102, 102, 102));

            if (!string.IsNullOrWhiteSpace(headerText))
            {
                var header = headerText.Replace("{page}", (i + 1).ToString())
                    .Replace("{pages}", pageCount.ToString());
                gfx.DrawString(header, font, brush, new XRect(0, 15, width, 20), XStringFormats.TopCenter);
            }

            if (!string.IsNullOrWhiteSpace(footerText))
            {
                var footer = footerText.Replace("{page}", (i + 1).ToString())
                    .Replace("{pages}", pageCount.ToString());
                gfx.DrawString(footer, font, brush, new XRect(0, height - 30, width, 20), XStringFormats.TopCenter);
            }
        }

        return SaveToBytes(document);
    }

    public byte[] InsertPages(string filePath, int insertAfterPage, byte[] newPagesPdf)
    {
        using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
        int originalCount = document.PageCount;

        if (insertAfterPage < 0 || insertAfterPage > originalCount)
            throw new ArgumentOutOfRangeException(nameof(insertAfterPage),
                $"Insert position {insertAfterPage} is out of range. Document has {originalCount} pages (use 0 to insert before first page).");

        using var newDoc = PdfReader.Open(new MemoryStream(newPagesPdf), PdfDocumentOpenMode.Import);

        // Create a new output document with pages reordered
        using var output = new PdfDocument();

        // Add pages before insertion point
        for (int i = 0; i < insertAfterPage; i++)
            output.AddPage(document.Pages[i]);

        // Add new pages
        for (int i = 0; i < newDoc.PageCount; i++)
            output.AddPage(newDoc.Pages[i]);

        // Add pages after insertion point
        for (int i = insertAfterPage; i < originalCount; i++)
            output.AddPage(document.Pages[i]);

        return SaveToBytes(output);
    }

    private static List<TextMatch> FindTextMatches(string filePath, string searchText, int? pageNumber)
    {
        using var document = PigPdfDocument.Open(filePath);
        var results = new List<TextMatch>();

        // Split search text into individual words for sequence matching
        var searchWords = searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (searchWords.Length == 0) return results;

        int startPage = pageNumber ?? 1;
        int endPage = pageNumber ?? document.NumberOfPages;

        if (pageNumber.HasValue && (pageNumber < 1 || pageNumber > document.NumberOfPages))
            throw new ArgumentOutOfRangeException(nameof(pageNumber),
                $"Page {pageNumber} is out of range. Document has {document.NumberOfPages} pages.");

        for (int pi = startPage; pi <= endPage; pi++)
        {
            var page = document.GetPage(pi);
            var words = page.GetWords().ToList();

            for (int i = 0; i <= words.Count - searchWords.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < searchWords.Length; j++)
                {
                    if (!words[i + j].Text.Contains(searchWords[j], StringComparison.OrdinalIgnoreCase))
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    double left = double.MaxValue, bottom = double.MaxValue;
                    double right = double.MinValue, top = double.MinValue;
                    string fontName = "Segoe UI";
                    double fontSize = 12;

                    for (int j = 0; j < searchWords.Length; j++)
                    {
                        var word = words[i + j];
                        var bbox = word.BoundingBox;
                        left = Math.Min(left, bbox.Left);
                        bottom = Math.Min(bottom, bbox.Bottom);
                        right = Math.Max(right, bbox.Right);
                        top = Math.Max(top, bbox.Top);

                        if (j == 0 && word.Letters.Count > 0)
                        {
                            var firstLetter = word.Letters[0];
                            fontName = firstLetter.FontName ?? "Segoe UI";
                            fontSize = firstLetter.PointSize > 0
                                ? firstLetter.PointSize
                                : (bbox.Top - bbox.Bottom) * 0.75;
                            if (fontSize < 4) fontSize = 12;
                        }
                    }

                    results.Add(new TextMatch(pi - 1, left, bottom, right, top, fontName, fontSize));
                }
            }
        }

        return results;
    }

    private static string NormalizeFontName(string pdfFontName)
    {
        if (string.IsNullOrWhiteSpace(pdfFontName))
            return "Segoe UI";

        var name = pdfFontName;
        var plusIdx = name.IndexOf('+');
        if (plusIdx >= 0 && plusIdx < name.Length - 1)
            name = name.Substring(plusIdx + 1);

        return name switch
        {
            "ArialMT" or "Arial-BoldMT" or "Arial-ItalicMT" => "Arial",
            "TimesNewRomanPSMT" or "TimesNewRomanPS-BoldMT" => "Times New Roman",
            "CourierNewPSMT" or "CourierNewPS-BoldMT" => "Courier New",
            "Helvetica-Bold" or "Helvetica-Oblique" or "Helvetica" => "Arial",
            "Times-Italic" or "Times-Roman" or "Times-Bold" => "Times New Roman",
            "Courier" or "Courier-Bold" or "Courier-Oblique" => "Courier New",
            "SegoeUI" or "SegoeUI-Bold" or "SegoeUI-Italic" => "Segoe UI",
            _ => name.Contains("Arial", StringComparison.OrdinalIgnoreCase) ? "Arial" :
                 name.Contains("Times", StringComparison.OrdinalIgnoreCase) ? "Times New Roman" :
                 name.Contains("Courier", StringComparison.OrdinalIgnoreCase) ? "Courier New" :
                 "Segoe UI"
        };
    }

    private static byte[] SaveToBytes(PdfDocument doc)
    {
        using var stream = new MemoryStream();
        doc.Save(stream, false);
        return stream.ToArray();
    }
}
