/*
 * Converts text between Markdown, HTML and plain text, using Markdig for the Markdown paths and
 * regex stripping or entity encoding for the HTML paths. DOCX output is handed to a separate
 * exporter.
 */
using System.Net;
using Markdig;

namespace TorreTix.Core.Services;

public class ExportService
{
    /// <summary>
    /// One static pipeline with the advanced extensions serves both Markdown conversions.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions().Build();

    private readonly DocxExportService _docxExporter = new();

    public string Export(string content, ExportFormat sourceFormat, ExportFormat targetFormat)
    {
        if (sourceFormat == targetFormat) return content;

        // Any pair without a converter, such as HTML to Markdown, returns the input unchanged.
        return (sourceFormat, targetFormat) switch
        {
            (ExportFormat.Markdown, ExportFormat.Html) => MarkdownToHtml(content),
            (ExportFormat.Markdown, ExportFormat.PlainText) => MarkdownToPlainText(content),
            (ExportFormat.Html, ExportFormat.PlainText) => HtmlToPlainText(content),
            (ExportFormat.PlainText, ExportFormat.Html) => PlainTextToHtml(content),
            (ExportFormat.PlainText, ExportFormat.Markdown) => content,
            (ExportFormat.Html, ExportFormat.Markdown) => content,
            _ => content
        };
    }

    public void ExportToDocx(string content, ExportFormat sourceFormat, string outputPath)
    {
        _docxExporter.ExportToDocx(content, sourceFormat, outputPath);
    }

    public static string MarkdownToHtml(string markdown)
        => Markdown.ToHtml(markdown, Pipeline);

    public static string MarkdownToPlainText(string markdown)
        => Markdown.ToPlainText(markdown, Pipeline);

    public static string HtmlToPlainText(string html)
    {
        // Tags are stripped before entities are decoded, so "&lt;b&gt;" ends as the text "<b>"
        // instead of being removed. For example, "<p>a &amp; b</p>" becomes "a & b".
        var stripped = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", "");
        return WebUtility.HtmlDecode(stripped).Trim();
    }

    private static string PlainTextToHtml(string text)
    {
        // Encoding first makes the added p and br tags the only markup in the result. For example,
        // "a\n\nb\nc" becomes "<p>a</p>\n<p>b<br/>c</p>".
        var encoded = WebUtility.HtmlEncode(text);
        var paragraphs = encoded.Split(new[] { "\r\n\r\n", "\n\n" },
            StringSplitOptions.RemoveEmptyEntries);
        return string.Join("\n", paragraphs.Select(p => $"<p>{p.Replace("\n", "<br/>")}</p>"));
    }
}
