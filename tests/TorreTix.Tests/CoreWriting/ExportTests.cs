/*
 * Checks ExportService conversions between Markdown, HTML and plain text, and the RTF and DOCX
 * output of RtfExportService, DocxExportService and ExportService. The RTF tests look for exact
 * control-word sequences. The DOCX tests read the file back with the OpenXML SDK and compare
 * paragraph text, run formatting and comments.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TorreTix.Core.Services;

namespace TorreTix.Tests.CoreWriting;

public class ExportTests
{
    private readonly ExportService _export = new();

    [Fact]
    public void Export_ConvertsMarkdownToHtmlAndPlainText()
    {
        const string md = "# Title\n\nSome **bold** text";

        var html = _export.Export(md, ExportFormat.Markdown, ExportFormat.Html);
        Assert.Contains(">Title</h1>", html);
        Assert.Contains("<strong>bold</strong>", html);

        var text = _export.Export(md, ExportFormat.Markdown, ExportFormat.PlainText);
        Assert.Contains("Some bold text", text);
        // Emphasis markers are removed in plain text, not just left unrendered.
        Assert.DoesNotContain("*", text);
    }

    [Fact]
    public void Export_BetweenHtmlAndPlainText_EncodesAndDecodesEntities()
    {
        Assert.Equal("a & b", _export.Export("<p>a &amp; <b>b</b></p>", ExportFormat.Html, ExportFormat.PlainText));
        // A blank line starts a new <p>, a single newline becomes <br/>, and "<" is encoded as
        // &lt;.
        Assert.Equal("<p>a &lt; b</p>\n<p>one<br/>two</p>", _export.Export("a < b\n\none\ntwo", ExportFormat.PlainText, ExportFormat.Html));
        // HTML to Markdown returns the HTML unchanged.
        Assert.Equal("<i>x</i>", _export.Export("<i>x</i>", ExportFormat.Html, ExportFormat.Markdown));
    }

    [Fact]
    public void Rtf_FormatsMarkdownBlocksAndInlineStyles_AndEscapesSpecialCharacters()
    {
        // The input has a heading, a bullet item, a numbered item, a rule and a line with
        // characters RTF must escape.
        var rtf = new RtfExportService().ConvertToRtf(
            "# Head\n- item *it*\n2. two `code`\n---\nA {b} \\ é **bold**", ExportFormat.Markdown);

        Assert.StartsWith(@"{\rtf1", rtf);
        Assert.EndsWith("}", rtf);
        // A level-one heading is bold at \fs40, which is 20 pt, since RTF font sizes are in
        // half-points.
        Assert.Contains(@"\pard\b\fs40 Head\b0\par", rtf);
        Assert.Contains(@"\bullet  item \i it\i0 \par", rtf);
        // Numbered items are indented with a hanging first line and keep their number as text.
        // Inline code switches to font 1.
        Assert.Contains(@"\pard\li720\fi-360\fs22 2. two \f1 code\f0 \par", rtf);
        Assert.Contains(@"\brdrb", rtf);
        Assert.Contains(@"A \{b\} \\ \u233? \b bold\b0 \par", rtf);
    }

    [Fact]
    public void Rtf_WritesPlainTextParagraphsAndLinesToAFile()
    {
        var path = Path.GetTempFileName();
        try
        {
            new RtfExportService().ExportToRtf("one\ntwo\n\nthree", ExportFormat.PlainText, path);

            var rtf = File.ReadAllText(path);
            // In plain text a single newline becomes \line inside a paragraph, and a blank line
            // starts a new \pard.
            Assert.Contains(@"\pard\fs22 one\line two\par", rtf);
            Assert.Contains(@"\pard\fs22 three\par", rtf);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Rtf_KeepsLinesThatStartWithTripleAsterisks()
    {
        var rtf = new RtfExportService().ConvertToRtf("***Important*** note\n***", ExportFormat.Markdown);

        // A line that starts with "***" followed by text becomes bold italic, while "***" alone is
        // still a rule.
        Assert.Contains(@"\b\i Important\i0\b0  note", rtf);
        Assert.Contains(@"\brdrb", rtf);
    }

    private static List<Paragraph> ReadParagraphs(string path, out string[] comments)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var main = doc.MainDocumentPart!;
        // The comments part is optional, so a document without comments yields an empty array.
        comments = main.WordprocessingCommentsPart?.Comments.Elements<Comment>().Select(c => c.InnerText).ToArray() ?? [];
        return main.Document!.Body!.Elements<Paragraph>().ToList();
    }

    [Fact]
    public void Docx_WritesMarkdownWithStylesListsCitationsAndAnnotationComments()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        try
        {
            var bib = BibTexParser.Parse("@book{doe, author = {Doe, A}, title = {Book}, year = {2019}}");
            // A Delete annotation over characters 9-11 with old text "old" should become a comment
            // reading "Deleted: old".
            var note = new EditorAnnotation(1, 9, 3, AnnotationType.Delete, "Ann", "", "old", null, DateTime.UtcNow, false);

            new DocxExportService().ExportToDocx("# Title\n\nSome **bold** [@doe].\n\n- one\n- two", ExportFormat.Markdown, path, [note], bib);

            var paragraphs = ReadParagraphs(path, out var comments);
            // The citation becomes [1], bullets get a "•", and the bibliography heading and entry
            // come last.
            Assert.Equal(["Title", "Some bold [1].", "• one", "• two", "Bibliography", "[1] Doe, A. Book. 2019."],
                paragraphs.Select(p => p.InnerText));
            Assert.NotNull(paragraphs[1].Descendants<Run>().Single(r => r.InnerText == "bold").RunProperties!.Bold);
            Assert.Equal(["Deleted: old"], comments);
            // The comment range is anchored in the second paragraph, where character 9 falls.
            Assert.Single(paragraphs[1].Elements<CommentRangeStart>());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Docx_WritesHtmlAndPlainTextAsParagraphs()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        try
        {
            _export.ExportToDocx("<p>One</p><p>Two &amp; three</p>", ExportFormat.Html, path);
            // Empty paragraphs are filtered out, so only the text paragraphs are compared.
            Assert.Equal(["One", "Two & three"], ReadParagraphs(path, out _).Select(p => p.InnerText).Where(t => t.Length > 0));

            // The same path is written again, this time with a plain-text body and a bibliography
            // passed by name.
            new DocxExportService().ExportToDocx("a\r\nb", ExportFormat.PlainText, path,
                bibliography: BibTexParser.Parse("@article{w, title = {Page}, journal = {Word Journal}, year = {2024}}"));
            var paragraphs = ReadParagraphs(path, out _);
            // An entry without an author starts with its quoted title.
            Assert.Equal(["a", "b", "Bibliography", "\"Page\". Word Journal, 2024."], paragraphs.Select(p => p.InnerText));
            // The journal name is a separate italic run.
            Assert.NotNull(paragraphs[3].Descendants<Run>().Single(r => r.InnerText == "Word Journal").RunProperties!.Italic);
        }
        finally { File.Delete(path); }
    }
}
