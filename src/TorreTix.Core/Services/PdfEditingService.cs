/*
 * Provides page-level PDF editing with PDFsharp (merging, splitting, extracting, rotating,
 * deleting, reordering and inserting pages, plus watermarks, headers, footers and free text) and
 * text search, replacement and redaction using PdfPig for text positions. Each public method opens
 * the file afresh and returns the saved result as bytes through SaveToBytes. Replacing and
 * redacting run in three steps: FindTextMatches turns PdfPig's words into boxes shifted by the
 * crop box origin, RemoveTextInAreas rewrites the page content stream to drop the glyphs inside
 * those padded boxes, and an XGraphics then paints a cover box over each match. The cover box is
 * white with the replacement text on top, or black for redaction. PdfPig and the content stream
 * work in bottom-up page units, while XGraphics draws top-down, so drawing code converts through
 * the page height.
 */
using System.Numerics;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Encodings;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using PigEncoding = UglyToad.PdfPig.Fonts.Encodings.Encoding;
using PigPdfDocument = UglyToad.PdfPig.PdfDocument;

namespace TorreTix.Core.Services;

public class PdfEditingService
{
    /// <summary>
    /// One box per matched phrase per text line, with a zero-based page index and edges in
    /// bottom-up page units already shifted by the crop box origin; the font name and size come
    /// from the phrase's first word, even when the phrase is split over lines.
    /// </summary>
    private record struct TextMatch(
        int PageIndex,
        double Left,
        double Bottom,
        double Right,
        double Top,
        string FontName,
        double FontSize);

    // The text parameters of the graphics state, saved by q and restored by Q.
    private record struct TextState(
        Matrix3x2 Ctm,
        string Font,
        double FontSize,
        double CharSpacing,
        double WordSpacing,
        double Scale,
        double Leading,
        double Rise);

    /// <summary>
    /// Runs once, before the first instance or static member is used, so every XFont built below is
    /// created after PdfFontSetup.EnsureInitialized has run.
    /// </summary>
    static PdfEditingService()
    {
        PdfFontSetup.EnsureInitialized();
    }

    public byte[] MergePdfs(IReadOnlyList<string> filePaths)
    {
        // A null or empty list is rejected, but a listed file with no pages adds nothing and still
        // yields an empty output document.
        if (filePaths == null || filePaths.Count == 0)
            throw new ArgumentException("At least one file is required.", nameof(filePaths));

        using var outputDocument = new PdfDocument();

        foreach (var filePath in filePaths)
        {
            // Import mode opens the source so its pages can be added to another PdfDocument; each
            // input is disposed at the end of its own loop pass, once its pages have been added.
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
        // The whole merged document is built in memory before the write, and File.WriteAllBytes
        // overwrites any existing file at outputPath.
        var merged = MergePdfs(filePaths);
        File.WriteAllBytes(outputPath, merged);
    }

    public IReadOnlyList<byte[]> SplitPdf(string filePath)
    {
        using var inputDocument = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
        var results = new List<byte[]>();

        // Each page becomes its own one-page document, so the list has one entry per source page,
        // in order.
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

        // CreateDirectory does nothing if the directory exists; for "report.pdf" with three pages
        // the files are report_page1.pdf to report_page3.pdf, overwriting any with those names.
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

        // Pages are 1-based and the range is inclusive: 2 to 4 on a five-page file copies indices
        // 1, 2 and 3, while an endPage of 6 throws.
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
        // A null list means every page; numbers outside 1..PageCount are skipped silently, and a
        // number listed twice is rotated twice.
        var pages = pageNumbers ?? Enumerable.Range(1, document.PageCount).ToList();

        foreach (var pageNum in pages)
        {
            if (pageNum < 1 || pageNum > document.PageCount) continue;
            var index = pageNum - 1;
            var page = document.Pages[index];
            // The new angle wraps at 360: a page at 270 turned by 180 gives 450 % 360 = 90.
            page.Rotate = (page.Rotate + degrees) % 360;
        }

        return SaveToBytes(document);
    }

    public byte[] DeletePages(string filePath, IReadOnlyList<int> pageNumbers)
    {
        using var inputDocument = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);

        // The set collapses duplicates, and numbers outside 1..PageCount simply never match a
        // page.
        var deleteSet = new HashSet<int>(pageNumbers);
        // Throws when every page is in the set, so {1, 2, 3, 7} on a three-page file fails; a file
        // with no pages also throws, because All is true over an empty range.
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
        // Entries may repeat or leave pages out: [3, 1, 1] gives a three-page result with page 1
        // twice, and an empty list gives an empty document; the first out-of-range entry throws
        // before anything is saved.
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

        // Missing title, author or subject become empty strings rather than null.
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
            // The opacity is scaled to an alpha byte, so the default 0.3 gives (int)76.5 = 76 on a
            // mid-grey.
            var brush = new XSolidBrush(XColor.FromArgb((int)(opacity * 255), 128, 128, 128));

            double width = page.Width.Point;
            double height = page.Height.Point;

            // The origin moves to the page centre and the axes turn by 45 degrees, so the string
            // is drawn diagonally across the middle of the page.
            gfx.TranslateTransform(width / 2, height / 2);
            gfx.RotateTransform(-45);

            var size = gfx.MeasureString(text, font);
            // The point is where the string starts on its baseline: moving it left by half the
            // measured width and down by a quarter of its height puts the text roughly centred on
            // the page's middle.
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
            // A newline goes between pages only once something has been appended, so leading pages
            // with no text add no blank lines.
            if (sb.Length > 0) sb.AppendLine();
            sb.Append(page.Text);
        }

        return sb.ToString();
    }

    public byte[] FindAndReplaceText(string filePath, string searchText, string replacementText, int? pageNumber = null)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            throw new ArgumentException("Search text cannot be empty.", nameof(searchText));

        // Replacement uses whole-word matching so that a word merely containing the search text is
        // not overwritten.
        var matches = FindTextMatches(filePath, searchText, pageNumber, wholeWords: true);
        if (matches.Count == 0)
        {
            string scope = pageNumber.HasValue ? $"page {pageNumber}" : "any page";
            throw new InvalidOperationException($"Text \"{searchText}\" was not found on {scope}.");
        }

        using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify);

        // Matches are grouped by page so each page's content stream is rewritten once and one
        // XGraphics is opened per page.
        foreach (var byPage in matches.GroupBy(m => m.PageIndex))
        {
            var page = document.Pages[byPage.Key];
            double pageHeight = page.Height.Point;
            // Glyph removal runs before the XGraphics is created, so the cover box and replacement
            // text drawn below are not among the glyphs taken out; the 0.10 share equals the
            // padding of the white box.
            RemoveTextInAreas(page, byPage.Select(m => AreaOf(m, 0.10)).ToList());
            using var gfx = XGraphics.FromPdfPage(page);

            foreach (var match in byPage)
            {
                // The replacement is neither scaled nor clipped to the box, so a longer string
                // runs past the white rectangle.
                var font = new XFont(NormalizeFontName(match.FontName), match.FontSize);
                // Converts the bottom-up top edge to XGraphics' top-down axis: on a 792-point page
                // a match from 688 to 700 gives topDown 92, height 12, padding 1.2 and a box from
                // y 90.8 that is 14.4 tall.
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

                // DrawString treats this point as the baseline, placed at the match's bottom edge:
                // 92 + 12 = 104 in the example above.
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

        // Redaction matches substrings, so a search for "art" also matches "start", and the whole
        // word's box is covered and its glyphs removed.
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
            // The 0.15 share is the same padding the black box uses below, so the glyphs taken out
            // lie under the visible bar.
            RemoveTextInAreas(page, byPage.Select(m => AreaOf(m, 0.15)).ToList());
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

    /// <summary>
    /// x and y are XGraphics top-down points, and y is the baseline of the drawn text.
    /// </summary>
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
            // One brush and font are made per page; the header and footer are drawn in opaque grey
            // (102, 102, 102).
            var brush = new XSolidBrush(XColor.FromArgb(255, 102, 102, 102));

            if (!string.IsNullOrWhiteSpace(headerText))
            {
                // Placeholders are filled per page: "Page {page} of {pages}" on the second of five
                // pages becomes "Page 2 of 5"; replacing {page} leaves {pages} alone because the
                // brace must follow the "e" directly.
                var header = headerText.Replace("{page}", (i + 1).ToString())
                    .Replace("{pages}", pageCount.ToString());
                // The header sits in a 20-point band 15 points below the top edge and the footer
                // in a band starting 30 points above the bottom, both centred across the full page
                // width.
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

        // 0 inserts before the first page and originalCount appends after the last; with 4 pages,
        // a value of 2 and three new pages, the result is 1, 2, N1, N2, N3, 3, 4.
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

    /// <summary>
    /// Characters trimmed from page words in whole-word matching and skipped at a word's ends when
    /// its box is shrunk to the matched letters.
    /// </summary>
    private static readonly char[] WordPunctuation = ".,;:!?\"'()[]{}".ToCharArray();

    // Redaction matches a search word inside longer words too; replacing matches whole words only (a
    // page word's surrounding punctuation aside, which stays on the page), so that no longer word is
    // overwritten, and only a phrase on one line.
    private static List<TextMatch> FindTextMatches(string filePath, string searchText, int? pageNumber, bool wholeWords = false)
    {
        // This is a PdfPig document, separate from the PDFsharp one the callers edit; only
        // positions and font details cross between them through TextMatch.
        using var document = PigPdfDocument.Open(filePath);
        var results = new List<TextMatch>();

        // Split search text into individual words for sequence matching
        var searchWords = searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (searchWords.Length == 0) return results;

        int startPage = pageNumber ?? 1;
        int endPage = pageNumber ?? document.NumberOfPages;

        // The range check runs before any page is read, so a bad page number throws instead of
        // returning no matches.
        if (pageNumber.HasValue && (pageNumber < 1 || pageNumber > document.NumberOfPages))
            throw new ArgumentOutOfRangeException(nameof(pageNumber),
                $"Page {pageNumber} is out of range. Document has {document.NumberOfPages} pages.");

        for (int p = startPage; p <= endPage; p++)
        {
            var page = document.GetPage(p);
            var words = page.GetWords().ToList();
            // The extractor measures from the crop box's corner; PDFsharp draws from the page's own origin.
            var (dx, dy) = (page.CropBox.Bounds.Left, page.CropBox.Bounds.Bottom);

            // A window of consecutive page words slides one word at a time, so 10 words and a
            // two-word search test positions 0 to 8; overlapping windows can each produce a match.
            for (int i = 0; i <= words.Count - searchWords.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < searchWords.Length; j++)
                {
                    var text = words[i + j].Text;
                    // Whole-word mode accepts an exact case-insensitive match or one after
                    // trimming punctuation, so "Hello," matches "hello"; otherwise a
                    // case-insensitive substring is enough, and the search word's own punctuation
                    // is never trimmed.
                    if (wholeWords
                        ? !text.Equals(searchWords[j], StringComparison.OrdinalIgnoreCase)
                          && !text.Trim(WordPunctuation).Equals(searchWords[j], StringComparison.OrdinalIgnoreCase)
                        : !text.Contains(searchWords[j], StringComparison.OrdinalIgnoreCase))
                    {
                        match = false;
                        break;
                    }
                    // In whole-word mode a phrase must stay on one line; in substring mode a
                    // phrase crossing lines still matches and is split into one box per line
                    // below.
                    if (wholeWords && j > 0 && OnNewLine(words, i + j))
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    // The running extents start at opposite extremes so the first Min and Max take
                    // the first word's edges.
                    double left = double.MaxValue, bottom = double.MaxValue;
                    double right = double.MinValue, top = double.MinValue;
                    string fontName = "Segoe UI";
                    double fontSize = 12;

                    for (int j = 0; j < searchWords.Length; j++)
                    {
                        var word = words[i + j];
                        // A phrase that wraps onto the next line is redacted line by line, not as one box over both.
                        if (j > 0 && OnNewLine(words, i + j))
                        {
                            // Closes the box for the line just finished and restarts the extents;
                            // the font chosen from the first word carries on into later boxes.
                            results.Add(new TextMatch(p - 1, left + dx, bottom + dy, right + dx, top + dy, fontName, fontSize));
                            left = bottom = double.MaxValue;
                            right = top = double.MinValue;
                        }
                        // A word matched without its punctuation keeps it: the box holds the matched letters only.
                        var bbox = wholeWords && !word.Text.Equals(searchWords[j], StringComparison.OrdinalIgnoreCase)
                            ? LettersBox(word.Letters.SkipWhile(IsPunctuation).Reverse().SkipWhile(IsPunctuation))
                            : word.BoundingBox;
                        left = Math.Min(left, bbox.Left);
                        bottom = Math.Min(bottom, bbox.Bottom);
                        right = Math.Max(right, bbox.Right);
                        top = Math.Max(top, bbox.Top);

                        if (j == 0 && word.Letters.Count > 0)
                        {
                            var firstLetter = word.Letters[0];
                            // A missing font name falls back to Segoe UI, and a zero point size to
                            // three quarters of the box height (a box 10 tall gives 7.5); anything
                            // under 4 becomes 12.
                            fontName = firstLetter.FontName ?? "Segoe UI";
                            fontSize = firstLetter.PointSize > 0
                                ? firstLetter.PointSize
                                : (bbox.Top - bbox.Bottom) * 0.75;
                            if (fontSize < 4) fontSize = 12;
                        }
                    }

                    // Adds the last, or only, line of the match.
                    results.Add(new TextMatch(p - 1, left + dx, bottom + dy, right + dx, top + dy, fontName, fontSize));
                }
            }
        }

        return results;
    }

    /// <summary>
    /// A word starts a new line when its first baseline differs from the previous word's by more
    /// than half its own height: with height 10, a 14-point drop is a new line and a 3-point raise
    /// is not. It needs index of at least 1 and a first letter on both words.
    /// </summary>
    private static bool OnNewLine(List<Word> words, int index) =>
        Math.Abs(words[index].Letters[0].StartBaseLine.Y - words[index - 1].Letters[0].StartBaseLine.Y)
        > words[index].BoundingBox.Height / 2;

    /// <summary>
    /// Only single-character letters can count as punctuation.
    /// </summary>
    private static bool IsPunctuation(Letter letter) => letter.Value.Length == 1 && WordPunctuation.Contains(letter.Value[0]);

    /// <summary>
    /// The union of the letters' boxes, in PdfPig's page units.
    /// </summary>
    private static UglyToad.PdfPig.Core.PdfRectangle LettersBox(IEnumerable<Letter> letters) => new(
        letters.Min(l => l.BoundingBox.Left), letters.Min(l => l.BoundingBox.Bottom),
        letters.Max(l => l.BoundingBox.Right), letters.Max(l => l.BoundingBox.Top));

    // A match's box grown by its padding, in the page's own (bottom-up) coordinates.
    private static XRect AreaOf(TextMatch match, double paddingShare)
    {
        // With Bottom 688, Top 700 and a share of 0.10, padding is 1.2, giving an area from y
        // 686.8 that is 14.4 tall; Y here is the bottom edge, matching the bottom-up points tested
        // in RemoveTextInAreas.
        var padding = (match.Top - match.Bottom) * paddingShare;
        return new XRect(match.Left - padding, match.Bottom - padding,
            match.Right - match.Left + padding * 2, match.Top - match.Bottom + padding * 2);
    }

    /// <summary>
    /// Takes out of the page's content stream every glyph whose middle lies in one of the areas, so that
    /// text can no longer be extracted or copied. Each glyph taken out leaves a TJ displacement of its own
    /// advance, so the text beside it keeps its place. Text inside form XObjects is not reached.
    /// </summary>
    private static void RemoveTextInAreas(PdfPage page, IReadOnlyList<XRect> areas)
    {
        // The page's font resources, keyed by names such as /F1 as used by Tf; null when the page
        // has none.
        var fonts = page.Resources.Elements.GetDictionary("/Font");
        // Metrics are looked up once per font resource name and reused for every later show
        // operator with that font.
        var metrics = new Dictionary<string, (int Bytes, Func<int, double> Width)>();
        // The parsed operators are edited in place and written back only if a glyph was taken out.
        var sequence = ContentReader.ReadContent(page);
        var saved = new Stack<TextState>();
        var state = new TextState(Matrix3x2.Identity, string.Empty, 0, 0, 0, 1, 0, 0);
        // The text and line matrices live outside TextState because q and Q do not save them; they
        // reset at each BT.
        Matrix3x2 textMatrix = Matrix3x2.Identity, lineMatrix = Matrix3x2.Identity;
        bool changed = false;

        for (int k = 0; k < sequence.Count; k++)
        {
            if (sequence[k] is not COperator op) continue;
            var args = op.Operands;
            switch (op.Name)
            {
                case "q": saved.Push(state); break;
                // A Q with nothing saved leaves the state as it is.
                case "Q": if (saved.Count > 0) state = saved.Pop(); break;
                // System.Numerics uses row vectors like PDF, so the new matrix multiplies on the
                // left of the current one.
                case "cm": state.Ctm = MatrixOf(args) * state.Ctm; break;
                case "BT": textMatrix = lineMatrix = Matrix3x2.Identity; break;
                case "Tc": state.CharSpacing = NumberOf(args[0]); break;
                case "Tw": state.WordSpacing = NumberOf(args[0]); break;
                // Tz is a percentage: 100 gives a scale of 1.
                case "Tz": state.Scale = NumberOf(args[0]) / 100; break;
                case "TL": state.Leading = NumberOf(args[0]); break;
                case "Ts": state.Rise = NumberOf(args[0]); break;
                case "Tf": state.Font = ((CName)args[0]).Name; state.FontSize = NumberOf(args[1]); break;
                case "Tm": textMatrix = lineMatrix = MatrixOf(args); break;
                case "TD":
                case "Td":
                    // TD also sets the leading to minus its y offset: TD 0 -14 gives a leading of
                    // 14.
                    if (op.Name == "TD") state.Leading = -NumberOf(args[1]);
                    // The offset is applied in the line matrix's own space, and both matrices move
                    // to the new line start.
                    textMatrix = lineMatrix = Matrix3x2.CreateTranslation((float)NumberOf(args[0]), (float)NumberOf(args[1])) * lineMatrix;
                    break;
                case "T*":
                case "'":
                case "\"":
                case "Tj":
                case "TJ":
                    if (op.Name == "\"")
                    {
                        state.WordSpacing = NumberOf(args[0]);
                        state.CharSpacing = NumberOf(args[1]);
                    }
                    if (op.Name is "T*" or "'" or "\"")
                        textMatrix = lineMatrix = Matrix3x2.CreateTranslation(0, (float)-state.Leading) * lineMatrix;
                    // T* shows nothing, and a zero font size is skipped, which also keeps the
                    // divisions by the font size below from dividing by zero.
                    if (op.Name == "T*" || state.FontSize == 0) break;

                    if (!metrics.TryGetValue(state.Font, out var font))
                        metrics[state.Font] = font = FontMetrics(fonts?.Elements.GetDictionary(state.Font));
                    // TJ carries an array of strings and numbers; Tj, ' and " carry their string
                    // as the last operand, which for " comes after the two spacing values.
                    var items = op.Name == "TJ" && args[0] is CArray array ? array.ToList() : [args[^1]];
                    var kept = new CArray();
                    var removed = false;
                    foreach (var item in items)
                    {
                        if (item is not CString text)
                        {
                            // A TJ number moves the next glyph left by n/1000 of the font size:
                            // -250 at 12 points and scale 1 moves it 3 units right. Numbers are
                            // kept unchanged.
                            textMatrix = Matrix3x2.CreateTranslation((float)(-NumberOf(item) / 1000 * state.FontSize * state.Scale), 0) * textMatrix;
                            kept.Add(item);
                            continue;
                        }

                        var run = new StringBuilder();
                        for (int c = 0; c + font.Bytes <= text.Value.Length; c += font.Bytes)
                        {
                            // Two-byte codes are big-endian, so the bytes 0x01 and 0x2C give code
                            // 300.
                            int code = font.Bytes == 1 ? text.Value[c] : text.Value[c] << 8 | text.Value[c + 1];
                            // Widths are in thousandths of the font size: 500 at 12 points is 6
                            // units.
                            double glyphWidth = font.Width(code) / 1000 * state.FontSize;
                            // Character spacing applies to every glyph and word spacing only to
                            // the single-byte code 32; with width 6, Tc 0.5 and scale 1 the
                            // advance is 6.5.
                            double advance = (glyphWidth + state.CharSpacing + (font.Bytes == 1 && code == 32 ? state.WordSpacing : 0)) * state.Scale;
                            // The tested point is half the glyph's width along and 0.3 of the font
                            // size above the baseline (3.6 at 12 points), plus any rise, mapped
                            // through the text matrix and CTM into page units.
                            var middle = Vector2.Transform(
                                new Vector2((float)(glyphWidth * state.Scale / 2), (float)(state.FontSize * 0.3 + state.Rise)),
                                textMatrix * state.Ctm);
                            // A removed glyph ends the current run of kept bytes and is replaced
                            // by a number that moves the pen by its advance: 6.5 at 12 points
                            // gives -541.67, which the displacement rule above turns back into 6.5
                            // to the right.
                            if (areas.Any(a => a.Contains(middle.X, middle.Y)))
                            {
                                // Each new string keeps the original's string type, so literal and
                                // hex strings stay as they were.
                                if (run.Length > 0) kept.Add(new CString { Value = run.ToString(), CStringType = text.CStringType });
                                run.Clear();
                                kept.Add(new CReal { Value = -advance * 1000 / (state.FontSize * state.Scale) });
                                removed = true;
                            }
                            else
                            {
                                run.Append(text.Value, c, font.Bytes);
                            }
                            // The text matrix advances for every glyph, kept or removed, so later
                            // glyphs are tested at their true positions.
                            textMatrix = Matrix3x2.CreateTranslation((float)advance, 0) * textMatrix;
                        }
                        if (run.Length > 0) kept.Add(new CString { Value = run.ToString(), CStringType = text.CStringType });
                    }
                    // Operators with nothing removed stay exactly as they were in the sequence.
                    if (!removed) break;

                    // ' and " have moved to the next line and set the spacing above; a TJ shows what is left.
                    var shown = OpCodes.OperatorFromName("TJ");
                    shown.Operands.Add(kept);
                    sequence[k] = shown;
                    if (op.Name is "'" or "\"")
                    {
                        // Each insert goes in before the TJ and bumps k, so the sequence reads T*,
                        // Tw, Tc, TJ and k ends on the TJ, which the loop then steps past without
                        // reading again.
                        sequence.Insert(k++, OpCodes.OperatorFromName("T*"));
                        if (op.Name == "\"")
                        {
                            sequence.Insert(k++, OperatorWith("Tw", args[0]));
                            sequence.Insert(k++, OperatorWith("Tc", args[1]));
                        }
                    }
                    changed = true;
                    break;
            }
        }

        // An unchanged page keeps its original content streams untouched.
        if (changed)
            page.Contents.ReplaceContent(sequence);
    }

    private static COperator OperatorWith(string name, CObject operand)
    {
        var op = OpCodes.OperatorFromName(name);
        op.Operands.Add(operand);
        return op;
    }

    /// <summary>
    /// Anything that is not an integer or real counts as 0.
    /// </summary>
    private static double NumberOf(CObject value) => value switch
    {
        CInteger i => i.Value,
        CReal r => r.Value,
        _ => 0
    };

    /// <summary>
    /// PDF's [a b c d e f] fills M11, M12, M21, M22, M31 and M32 in order, with e and f as the
    /// translation.
    /// </summary>
    private static Matrix3x2 MatrixOf(CSequence args) => new(
        (float)NumberOf(args[0]), (float)NumberOf(args[1]), (float)NumberOf(args[2]),
        (float)NumberOf(args[3]), (float)NumberOf(args[4]), (float)NumberOf(args[5]));

    // The code length and the glyph widths (in thousandths of the font size) of a page font: a Type0
    // font's codes are two bytes wide with widths from its descendant's /W, a simple font's one byte
    // with widths from /Widths (a standard font without them: its Adobe metrics); a code with no width
    // takes the font's missing width.
    private static (int Bytes, Func<int, double> Width) FontMetrics(PdfDictionary? font)
    {
        if (font?.Elements.GetName("/Subtype") == "/Type0")
        {
            var descendant = font.Elements.GetArray("/DescendantFonts")?.Elements.GetDictionary(0);
            // Without /DW, codes missing from /W take 1000, a full em.
            double defaultWidth = descendant?.Elements.ContainsKey("/DW") == true ? descendant.Elements.GetReal("/DW") : 1000;
            var widths = new Dictionary<int, double>();
            var w = descendant?.Elements.GetArray("/W");
            // /W mixes two forms, "first [w1 w2 ...]" and "first last w": [1 [500 600] 10 12 250]
            // gives 1→500, 2→600 and 10..12→250, the extra i++ consuming the third element of the
            // range form.
            for (int i = 0; w is not null && i + 1 < w.Elements.Count; i += 2)
            {
                int first = w.Elements.GetInteger(i);
                if (w.Elements.GetArray(i + 1) is { } list)
                {
                    for (int j = 0; j < list.Elements.Count; j++) widths[first + j] = list.Elements.GetReal(j);
                }
                else if (i + 2 < w.Elements.Count)
                {
                    int last = w.Elements.GetInteger(i + 1);
                    for (int cid = first; cid <= last; cid++) widths[cid] = w.Elements.GetReal(i + 2);
                    i++;
                }
            }
            return (2, code => widths.TryGetValue(code, out var width) ? width : defaultWidth);
        }

        var descriptor = font?.Elements.GetDictionary("/FontDescriptor");
        // The fallback width is /MissingWidth, else /AvgWidth, else 500.
        double missing = descriptor?.Elements.ContainsKey("/MissingWidth") == true
            ? descriptor.Elements.GetReal("/MissingWidth")
            : descriptor?.Elements.ContainsKey("/AvgWidth") == true ? descriptor.Elements.GetReal("/AvgWidth") : 500;
        int firstChar = font?.Elements.GetInteger("/FirstChar") ?? 0;
        var simpleWidths = font?.Elements.GetArray("/Widths");

        // One of the standard fonts may come without /Widths: its widths are then the Adobe metrics.
        var standard = simpleWidths is null && font?.Elements.GetName("/BaseFont") is { Length: > 1 } baseFont
            ? Standard14.GetAdobeFontMetrics(baseFont[1..])
            : null;
        if (standard is not null)
        {
            // With a named encoding a code is turned into a glyph name and looked up by name (code
            // 65 is "A" in WinAnsi); otherwise the font's own AFM codes are used.
            PigEncoding? encoding = font!.Elements.GetName("/Encoding") switch
            {
                "/WinAnsiEncoding" => WinAnsiEncoding.Instance,
                "/MacRomanEncoding" => MacRomanEncoding.Instance,
                _ => null
            };
            // AFM glyphs with no code carry -1 and are left out; if two glyphs share a code, the
            // first one is kept.
            var byOwnCode = standard.CharacterMetrics.Values.Where(c => c.CharacterCode >= 0)
                .GroupBy(c => c.CharacterCode).ToDictionary(g => g.Key, g => g.First().Width.X);
            return (1, code => encoding is not null
                ? standard.CharacterMetrics.TryGetValue(encoding.GetName(code), out var metric) ? metric.Width.X : missing
                : byOwnCode.TryGetValue(code, out var width) ? width : missing);
        }
        // /Widths starts at /FirstChar: with FirstChar 32, code 65 reads index 33, and codes
        // outside the array take the missing width.
        return (1, code => simpleWidths is not null && code >= firstChar && code - firstChar < simpleWidths.Elements.Count
            ? simpleWidths.Elements.GetReal(code - firstChar)
            : missing);
    }

    private static string NormalizeFontName(string pdfFontName)
    {
        if (string.IsNullOrWhiteSpace(pdfFontName))
            return "Segoe UI";

        var name = pdfFontName;
        var plusIdx = name.IndexOf('+');
        // A subset prefix is stripped, so "ABCDEF+ArialMT" becomes "ArialMT" and then "Arial"; a
        // name ending in "+" is left as it is.
        if (plusIdx >= 0 && plusIdx < name.Length - 1)
            name = name.Substring(plusIdx + 1);

        // Exact PostScript names are mapped first, then any name containing Arial, Times or
        // Courier, and everything else falls back to Segoe UI.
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
        // Passing false leaves the stream open after saving, so ToArray can still read it.
        doc.Save(stream, false);
        return stream.ToArray();
    }
}
