/*
 * Tests the PDF tools end to end: PdfEditingService page operations, stamping, find-and-replace
 * and redaction, PdfAnnotationService notes, PdfOcrService and the social card renderer. PdfFolder
 * builds small PDFs with PDFsharp, one string per page, so each result can be read back with
 * PdfPig and compared page by page. Page numbers are 1-based throughout, and a page past the end
 * must raise ArgumentOutOfRangeException in each page tool that takes one. One redaction test
 * writes a PDF by hand in a standard Type1 font, so the services face raw content-stream text
 * operators rather than PDFsharp output.
 */
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace TorreTix.Tests.CoreDocs;

/// <summary>Writes the PDFs the tools work on into a folder of its own, deleted afterwards.</summary>
public abstract class PdfFolder : IDisposable
{
    /// <summary>
    /// One temporary folder per test instance; xUnit creates an instance per test, and Dispose
    /// deletes the folder with its contents.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("torretix-pdf").FullName;

    public void Dispose() => Directory.Delete(Dir, true);

    protected string MakePdf(string name, params string[] pageTexts)
    {
        // PDFsharp font setup has to run before the XFont below is created.
        PdfFontSetup.EnsureInitialized();
        using var doc = new PdfDocument();
        doc.Info.Title = "Report";
        doc.Info.Author = "Ada";
        foreach (var text in pageTexts)
        {
            using var gfx = XGraphics.FromPdfPage(doc.AddPage());
            // Each page holds only its own string at (72, 100), so PdfPig's page text equals the
            // input.
            gfx.DrawString(text, new XFont("Arial", 14), XBrushes.Black, new XPoint(72, 100));
        }
        var path = Path.Combine(Dir, name);
        doc.Save(path);
        return path;
    }

    protected string Save(string name, byte[] pdf)
    {
        var path = Path.Combine(Dir, name);
        File.WriteAllBytes(path, pdf);
        return path;
    }

    protected static string[] PageTexts(byte[] pdf)
    {
        using var doc = PigDocument.Open(pdf);
        return doc.GetPages().Select(p => p.Text).ToArray();
    }
}

public sealed class PdfEditingTests : PdfFolder
{
    private readonly PdfEditingService _pdf = new();

    [Fact]
    public void Page_tools_merge_split_extract_delete_reorder_and_insert()
    {
        var abc = MakePdf("abc.pdf", "Alpha", "Bravo", "Charlie");
        var d = MakePdf("d.pdf", "Delta");

        // Merging keeps the input order: abc's three pages, then d's one.
        Assert.Equal(new[] { "Alpha", "Bravo", "Charlie", "Delta" }, PageTexts(_pdf.MergePdfs([abc, d])));
        // ExtractPages takes an inclusive 1-based range, so 2 to 3 gives Bravo and Charlie.
        Assert.Equal(new[] { "Bravo", "Charlie" }, PageTexts(_pdf.ExtractPages(abc, 2, 3)));
        Assert.Equal(new[] { "Alpha", "Charlie" }, PageTexts(_pdf.DeletePages(abc, [2])));
        // ReorderPages lists old page numbers in their new order, so [3, 1, 2] moves Charlie to
        // the front.
        Assert.Equal(new[] { "Charlie", "Alpha", "Bravo" }, PageTexts(_pdf.ReorderPages(abc, [3, 1, 2])));
        // InsertPages places the new pages after the given page: after page 1 gives Alpha, Delta,
        // Bravo, Charlie.
        Assert.Equal(new[] { "Alpha", "Delta", "Bravo", "Charlie" }, PageTexts(_pdf.InsertPages(abc, 1, File.ReadAllBytes(d))));

        _pdf.SplitPdfToFiles(abc, Path.Combine(Dir, "split"));
        // Splitting writes one file per page, named after the source with "_pageN".
        Assert.Equal("Charlie", _pdf.ExtractText(Path.Combine(Dir, "split", "abc_page3.pdf")));
        // ExtractText joins pages with newlines; ReplaceLineEndings makes the expected text use
        // the platform newline.
        Assert.Equal("Alpha\nBravo\nCharlie".ReplaceLineEndings(), _pdf.ExtractText(abc));
    }

    [Fact]
    public void Page_tools_refuse_bad_page_numbers()
    {
        var abc = MakePdf("abc.pdf", "Alpha", "Bravo", "Charlie");

        // Page 4 of a three-page file is rejected by each of these tools.
        Assert.Throws<ArgumentOutOfRangeException>(() => _pdf.ExtractPages(abc, 2, 4));
        Assert.Throws<ArgumentOutOfRangeException>(() => _pdf.ReorderPages(abc, [1, 4]));
        Assert.Throws<ArgumentOutOfRangeException>(() => _pdf.InsertPages(abc, 4, File.ReadAllBytes(abc)));
        Assert.Throws<ArgumentOutOfRangeException>(() => _pdf.AddTextBlock(abc, 4, 72, 72, "x"));
        // Naming every page for deletion is refused with InvalidOperationException rather than a
        // range error.
        Assert.Throws<InvalidOperationException>(() => _pdf.DeletePages(abc, [3, 1, 2]));
        Assert.Throws<ArgumentException>(() => _pdf.MergePdfs([]));
    }

    [Fact]
    public void Deleting_a_page_named_twice_is_not_deleting_all_pages()
    {
        var ab = MakePdf("ab.pdf", "Alpha", "Bravo");

        // Duplicates are collapsed: [1, 1] on two pages removes only page 1.
        Assert.Equal(new[] { "Bravo" }, PageTexts(_pdf.DeletePages(ab, [1, 1])));
    }

    [Fact]
    public void Rotate_turns_only_the_named_pages_and_metadata_reads_the_info()
    {
        var ab = MakePdf("ab.pdf", "Alpha", "Bravo");

        // Page 7 does not exist and is skipped instead of throwing; only page 2 turns by 90
        // degrees.
        using var rotated = PigDocument.Open(_pdf.RotatePages(ab, 90, [2, 7]));
        Assert.Equal(new[] { 0, 90 }, rotated.GetPages().Select(p => p.Rotation.Value));
        var meta = _pdf.GetMetadata(ab);
        // Title and author come from the Info fields MakePdf sets.
        Assert.Equal(("Report", "Ada", 2), (meta.Title, meta.Author, meta.PageCount));
        Assert.Equal(2, _pdf.GetPageCount(ab));
    }

    [Fact]
    public void Watermark_text_block_and_numbered_header_footer_are_drawn_as_text()
    {
        var ab = MakePdf("ab.pdf", "Alpha", "Bravo");

        Assert.All(PageTexts(_pdf.AddTextWatermark(ab, "DRAFT")), t => Assert.Contains("DRAFT", t));
        Assert.Contains("Signed", PageTexts(_pdf.AddTextBlock(ab, 2, 72, 300, "Signed"))[1]);
        // {page} and {pages} are filled per page, so the second of two pages reads "Page 2 of 2".
        var numbered = PageTexts(_pdf.AddHeaderFooter(ab, "Report", "Page {page} of {pages}"));
        Assert.Contains("Page 2 of 2", numbered[1]);
        Assert.Contains("Report", numbered[0]);
    }

    [Fact]
    public void Find_replace_and_redact_cover_the_found_words()
    {
        var path = MakePdf("a.pdf", "Invoice for Acme Corp");
        Dictionary<string, UglyToad.PdfPig.Core.PdfRectangle> words;
        // Word boxes from the unedited file are the reference for where redaction must paint.
        using (var original = PigDocument.Open(path))
            words = original.GetPage(1).GetWords().ToDictionary(w => w.Text, w => w.BoundingBox);

        static string Words(byte[] pdf)
        {
            using var doc = PigDocument.Open(pdf);
            return string.Join(" ", doc.GetPage(1).GetWords().Select(w => w.Text));
        }
        // A two-word phrase is replaced by one word, read back as "Invoice for Zenith".
        Assert.Equal("Invoice for Zenith", Words(_pdf.FindAndReplaceText(path, "Acme Corp", "Zenith")));

        using var redacted = PigDocument.Open(_pdf.RedactText(path, "Acme"));
        var page = redacted.GetPage(1);
        var word = words["Acme"];
        // Some filled path must fully cover the original box of the redacted word on all four
        // sides.
        Assert.Contains(page.Paths, p => p.IsFilled && p.GetBoundingRectangle() is { } r
            && r.Left <= word.Left && r.Right >= word.Right && r.Bottom <= word.Bottom && r.Top >= word.Top);
        // Only the redacted word's text is gone, and "Corp" keeps its left x position to one
        // decimal place.
        Assert.Equal(new[] { "Invoice", "for", "Corp" }, page.GetWords().Select(w => w.Text));
        Assert.Equal(words["Corp"].Left, page.GetWords().Last().BoundingBox.Left, 1);

        var catalog = MakePdf("c.pdf", "Cat and Catalog");
        // Matching is whole-word: "Cat" is replaced but "Catalog" is left alone.
        Assert.Equal("Dog and Catalog", Words(_pdf.FindAndReplaceText(catalog, "Cat", "Dog")));

        Assert.Throws<InvalidOperationException>(() => _pdf.RedactText(path, "Globex"));
        // Page 2 is past the end of this one-page file.
        Assert.Throws<ArgumentOutOfRangeException>(() => _pdf.FindAndReplaceText(path, "Acme", "X", pageNumber: 2));
    }

    [Fact]
    public void Redact_and_replace_in_a_standard_font_take_out_only_the_found_letters_line_by_line()
    {
        // Two text lines: TL 14 sets the leading and T* moves to the next line, so "John" ends
        // line one and "Smith," starts line two.
        const string content = "BT /F1 12 Tf 14 TL 72 700 Td (Dear Mr John) Tj T* (Smith, thanks) Tj ET";
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Records each object's offset before writing it, since the xref table needs byte offsets;
        // ASCII text makes character counts equal byte counts, which also holds for /Length.
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 is the free-list head with generation 65535; each later entry is a 10-digit
        // offset, generation 0 and "n", with a trailing space so every entry is 20 bytes.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // /Size counts the free entry too, so five objects give 6; startxref holds the offset of
        // the xref keyword.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Save("helvetica.pdf", Encoding.ASCII.GetBytes(pdf.ToString()));

        using var redacted = PigDocument.Open(_pdf.RedactText(path, "John Smith"));
        var page = redacted.GetPage(1);
        // Redacting a phrase that spans two lines removes only its letters, leaving "Dear", "Mr"
        // and "thanks".
        Assert.Equal(new[] { "Dear", "Mr", "thanks" }, page.GetWords().Select(w => w.Text));
        // Two filled boxes, one for each line the phrase touches.
        Assert.Equal(2, page.Paths.Count(p => p.IsFilled));

        using var replaced = PigDocument.Open(_pdf.FindAndReplaceText(path, "Smith", "Jones"));
        // After replacement PdfPig reads the comma as a word of its own and "Jones" as the last
        // word.
        Assert.Equal(new[] { "Dear", "Mr", "John", ",", "thanks", "Jones" }, replaced.GetPage(1).GetWords().Select(w => w.Text));
        // Unlike redaction, replacing a phrase split across lines is refused.
        Assert.Throws<InvalidOperationException>(() => _pdf.FindAndReplaceText(path, "John Smith", "Jane"));
    }
}

public sealed class PdfAnnotationTests : PdfFolder
{
    private readonly PdfAnnotationService _notes = new();

    [Fact]
    public void Sticky_note_highlight_and_stamp_are_listed()
    {
        var path = MakePdf("a.pdf", "Invoice for Acme Corp", "Terms");

        // Each step saves a new file and feeds it to the next, so the listing sees all three
        // annotations.
        path = Save("1.pdf", _notes.AddStickyNote(path, 1, "Ada", "Check totals"));
        path = Save("2.pdf", _notes.AddHighlight(path, "Acme Corp"));
        path = Save("3.pdf", _notes.AddStamp(path, "Approved", 2));

        var list = _notes.GetAnnotations(path);
        // Annotations come back in this order with subtypes Text, Highlight and Stamp; a
        // highlight's content is the matched text and a stamp's is empty.
        Assert.Equal(new[] { (1, "Text", "Check totals"), (1, "Highlight", "Acme Corp"), (2, "Stamp", "") },
            list.Select(a => (a.PageNumber, a.Type, a.Content)));
        Assert.Throws<InvalidOperationException>(() => _notes.AddHighlight(path, "Globex"));
        Assert.Throws<ArgumentOutOfRangeException>(() => _notes.AddStickyNote(path, 3, "Ada", "x"));
    }

    [Fact]
    public void Sticky_note_sits_in_the_bottom_right_corner()
    {
        var path = Save("n.pdf", _notes.AddStickyNote(MakePdf("a.pdf", "Text"), 1, "Ada", "Note"));

        using var doc = PigDocument.Open(path);
        var note = _notes.GetAnnotations(path).Single();
        // PdfPig measures from the bottom-left corner, so a Top below half the page height means
        // the bottom half.
        Assert.True(note.Left > doc.GetPage(1).Width / 2, "right half");
        Assert.True(note.Top < doc.GetPage(1).Height / 2, "bottom half");
    }
}

public sealed class ScanAndCardTests : PdfFolder
{
    // Debian's tesseract-ocr-eng puts eng.traineddata under /usr/share/tesseract-ocr/<version>/tessdata.
    private static readonly string Tessdata = Directory.GetDirectories("/usr/share/tesseract-ocr")
        .Select(d => Path.Combine(d, "tessdata")).First(d => File.Exists(Path.Combine(d, "eng.traineddata")));

    [Fact]
    public async Task Ocr_reads_the_text_of_a_scanned_page()
    {
        // Text is drawn at 64 px on a 1000 by 300 white canvas; the PNG is later placed at half
        // that size, 500 by 150 points, in the PDF.
        using var bitmap = new SKBitmap(new SKImageInfo(1000, 300, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), 64))
        using (var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText("Quarterly report 2024", 40, 170, font, ink);
        }
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var scan = Path.Combine(Dir, "scan.pdf");
        using (var doc = new PdfDocument())
        using (var gfx = XGraphics.FromPdfPage(doc.AddPage()))
        using (var image = XImage.FromStream(new MemoryStream(png.ToArray())))
        {
            gfx.DrawImage(image, 20, 20, 500, 150);
            doc.Save(scan);
        }

        using var ocr = new PdfOcrService(Tessdata);
        // The page carries only an image, so any text found has to come from OCR.
        var result = await ocr.OcrPdfAsync(scan);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal("Quarterly report 2024", result.PageTexts.Single());
    }

    [Fact]
    public async Task Ocr_fails_cleanly_without_language_data_or_file()
    {
        using var noData = new PdfOcrService(Dir);
        using var ocr = new PdfOcrService(Tessdata);

        // A folder without eng.traineddata and a missing input both return failed results with
        // messages, not exceptions.
        Assert.StartsWith("Tesseract data not installed", (await noData.OcrPdfAsync(MakePdf("a.pdf", "x"))).ErrorMessage);
        Assert.StartsWith("PDF not found", (await ocr.OcrPdfAsync(Path.Combine(Dir, "missing.pdf"))).ErrorMessage);
    }

    private static SKBitmap Card(SocialCardOptions options)
    {
        var png = new SocialCardGeneratorService().Render(options);
        return SKBitmap.Decode(png);
    }

    [Fact]
    public void Social_card_is_a_1200_by_630_png_in_the_chosen_colours()
    {
        using var card = Card(new SocialCardOptions { Title = "Hello", Author = "Ada", BackgroundHex = "#102030", AccentHex = "#FF0000" });

        Assert.Equal((1200, 630), (card.Width, card.Height));
        Assert.Equal(new SKColor(0x10, 0x20, 0x30), card.GetPixel(5, 5));
        // The accent colour shows at (600, 625), five pixels above the bottom edge in the middle.
        Assert.Equal(SKColors.Red, card.GetPixel(600, 625));
        // An unparseable background colour falls back to the default asserted here.
        Assert.Equal(new SKColor(0x0F, 0x17, 0x2A), Card(new SocialCardOptions { BackgroundHex = "nonsense" }).GetPixel(5, 5));
    }

    [Fact]
    public void Long_brand_and_author_stay_inside_the_padding()
    {
        using var card = Card(new SocialCardOptions
        {
            Title = "T", BackgroundHex = "#000000",
            BrandText = string.Join(" ", Enumerable.Repeat("WWWW", 30)), Author = string.Join(" ", Enumerable.Repeat("MMMM", 30))
        });

        // The rightmost 78 columns, x 1122 to 1199, must be pure background black, so the long
        // brand and author text never reach them.
        for (var x = 1200 - 78; x < 1200; x++)
            for (var y = 0; y < 630; y++)
                Assert.True(card.GetPixel(x, y) == SKColors.Black, $"ink at {x},{y}");
    }
}
