/*
 * Renders Markdown, HTML and plain text to PDF with PdfExportService, then reads the pages back
 * with PdfPig and checks the text that was laid out. Citations, bibliographies, page flow and page
 * insertion through PdfEditingService are covered.
 */
using TorreTix.Core.Services;
using UglyToad.PdfPig;

namespace TorreTix.Tests.CoreTools;

public class PdfExportServiceTests
{
    private readonly PdfExportService _export = new();

    /// <summary>
    /// Joins each page's words with single spaces, giving one string per page. Line breaks and
    /// spacing from the layout do not affect the comparisons.
    /// </summary>
    private static string[] PageTexts(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToArray();
    }

    [Fact]
    public void Exports_markdown_with_citations_and_a_bibliography()
    {
        // A unique temporary name keeps parallel runs apart. The finally block deletes the file
        // even if an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), $"export-{Guid.NewGuid():N}.pdf");
        var knuth = new BibEntry("book", "knuth", new() { ["author"] = "Knuth", ["title"] = "Literate Programming", ["year"] = "1992" });
        try
        {
            _export.ExportToPdf("# Field notes\n\nAs shown before [@knuth].\n\n- first point\n- **second** point",
                ExportFormat.Markdown, path, [knuth]);

            var text = string.Join(" ", PageTexts(File.ReadAllBytes(path)));
            Assert.Contains("Field notes", text);
            // The [@knuth] citation key is replaced by its number in the bibliography.
            Assert.Contains("As shown before [1].", text);
            Assert.Contains("• second point", text);
            Assert.Contains("Bibliography [1] Knuth. Literate Programming. 1992.", text);
            // Markdown syntax such as the heading marker must not appear in the rendered text.
            Assert.DoesNotContain("#", text);
            Assert.DoesNotContain("@knuth", text);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Long_text_wraps_and_flows_onto_further_pages()
    {
        // 1500 numbered words are enough to need more than one page.
        var words = Enumerable.Range(1, 1500).Select(i => $"word{i}");
        var pages = PageTexts(_export.ExportToPdfBytes(string.Join(" ", words), ExportFormat.PlainText));

        Assert.True(pages.Length > 1);
        // Rejoining all pages must give back every word in order, so wrapping neither splits nor
        // drops a word.
        Assert.Equal(words, string.Join(" ", pages).Split(' '));
    }

    [Fact]
    public void Html_is_laid_out_as_its_text_and_plain_text_gets_the_bibliography_at_the_end()
    {
        var entry = new BibEntry("article", "a", new() { ["author"] = "Hopper", ["title"] = "Compilers", ["journal"] = "ACM", ["year"] = "1952" });

        // Tags are dropped and the &amp; entity is decoded.
        var html = PageTexts(_export.ExportToPdfBytes("<h1>Title</h1><p>Hello <b>bold</b> &amp; more</p>", ExportFormat.Html));
        var plain = PageTexts(_export.ExportToPdfBytes("Body text.", ExportFormat.PlainText, [entry]));

        Assert.Equal("Title Hello bold & more", html.Single());
        // For plain text, this article entry is written with a quoted title and "journal, year".
        Assert.Equal("Body text. Bibliography Hopper. \"Compilers\". ACM, 1952.", plain.Single());
    }

    [Fact]
    public void Typed_content_becomes_a_page_inserted_into_an_open_pdf()
    {
        var path = Path.Combine(Path.GetTempPath(), $"insert-{Guid.NewGuid():N}.pdf");
        try
        {
            File.WriteAllBytes(path, _export.ExportToPdfBytes("First page", ExportFormat.PlainText));

            // As the PDF tool's "insert page with content" does it.
            var pageBytes = _export.ExportToPdfBytes("Inserted page", ExportFormat.Pdf);
            // Inserts the rendered page at index 1, which puts it after the single existing page.
            var merged = new PdfEditingService().InsertPages(path, 1, pageBytes);

            Assert.Equal(["First page", "Inserted page"], PageTexts(merged));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
