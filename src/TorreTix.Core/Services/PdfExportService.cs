/*
 * Turns source text into a flat list of styled blocks, then draws those blocks onto PDF pages.
 * ToBlocks picks the path: Markdown goes through Markdig, with citations first rewritten by
 * CitationRenderingService. HTML and plain text are cut into paragraphs, and any bibliography is
 * appended as parsed Markdown. AddMarkdown walks the syntax tree recursively, carrying an indent
 * and flattening inline content to strings. PageWriter holds the layout state: a vertical cursor
 * plus the current page's width and bottom, reset whenever a page is added.
 */
using System.Text;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace TorreTix.Core.Services;

/// <summary>
/// Writes a Markdown, HTML or plain-text document to a paginated PDF with PDFsharp: text is
/// wrapped to the page width and flows onto new pages. A bibliography resolves [@key]
/// citations in Markdown (CitationRenderingService) and is listed at the end otherwise.
/// </summary>
public class PdfExportService
{
    /// <summary>
    /// Margin applies on all four sides, in points; a page 595 points wide leaves 595 − 2·56 = 483
    /// points for text.
    /// </summary>
    private const double Margin = 56;
    /// <summary>
    /// Each list level and each block quote shifts text right by this many points, so a list inside
    /// a quote starts 36 points past the margin.
    /// </summary>
    private const double IndentStep = 18;
    private const string BodyFamily = "Segoe UI";
    private const string CodeFamily = "Consolas";

    /// <summary>
    /// Built once and shared; the advanced extensions produce the Table and footnote nodes that
    /// AddMarkdown handles.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions().Build();

    /// <summary>
    /// Matches &lt;br&gt; and the closing tags of paragraphs, headings, list items, divs and table
    /// rows, in any letter case, so those breaks become newlines before the rest of the markup is
    /// stripped.
    /// </summary>
    private static readonly Regex HtmlLineEnd = new(@"<(br|/p|/h[1-6]|/li|/div|/tr)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A blank line, even one holding spaces or tabs, separates paragraphs; a single newline stays
    /// inside its paragraph and Wrap later draws it as a line break.
    /// </summary>
    private static readonly Regex ParagraphBreak = new(@"\r?\n[ \t]*\r?\n", RegexOptions.Compiled);

    private enum Style { Body, Heading1, Heading2, Heading3, Code, Rule }

    /// <summary>
    /// Indent is in points: it is added to the left margin and subtracted from the wrap width.
    /// </summary>
    private sealed record Block(string Text, Style Style, double Indent);

    public void ExportToPdf(string content, ExportFormat sourceFormat, string outputPath, IReadOnlyList<BibEntry>? bibliography = null)
        => File.WriteAllBytes(outputPath, ExportToPdfBytes(content, sourceFormat, bibliography));

    /// <summary>The PDF as bytes. Any format other than Markdown and HTML is laid out as plain text.</summary>
    public byte[] ExportToPdfBytes(string content, ExportFormat sourceFormat, IReadOnlyList<BibEntry>? bibliography = null)
    {
        // Must run before PageWriter creates any XFont, so PDFsharp can resolve the body and code
        // font families.
        PdfFontSetup.EnsureInitialized();

        using var document = new PdfDocument();
        // Null content is treated as empty; with no bibliography this gives no blocks and one
        // blank page, because Write always adds a first page.
        new PageWriter(document).Write(ToBlocks(content ?? string.Empty, sourceFormat, bibliography));

        using var stream = new MemoryStream();
        // Passing false leaves the memory stream open, so ToArray can still read it after saving.
        document.Save(stream, false);
        return stream.ToArray();
    }

    private static List<Block> ToBlocks(string content, ExportFormat sourceFormat, IReadOnlyList<BibEntry>? bibliography)
    {
        // A null bibliography and an empty one are treated alike: no citation rendering and no
        // appended list.
        var hasBibliography = bibliography is { Count: > 0 };
        var blocks = new List<Block>();
        if (sourceFormat == ExportFormat.Markdown)
        {
            // The early return below means Markdown never reaches the bibliography list at the end
            // of this method.
            if (hasBibliography)
                content = CitationRenderingService.Render(content, bibliography!).MarkdownWithFootnotes;
            AddMarkdown(Markdown.Parse(content, Pipeline), blocks, 0);
            return blocks;
        }

        if (sourceFormat == ExportFormat.Html)
            content = ExportService.HtmlToPlainText(HtmlLineEnd.Replace(content, "\n"));

        blocks.AddRange(ParagraphBreak.Split(content)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => new Block(p.TrimEnd(), Style.Body, 0)));

        if (hasBibliography)
        {
            // Entries are joined with blank lines, so each parses as its own paragraph under a
            // level-2 heading.
            var list = "## Bibliography\n\n" + string.Join("\n\n", bibliography!.Select(CitationRenderingService.FormatEntry));
            AddMarkdown(Markdown.Parse(list, Pipeline), blocks, 0);
        }
        return blocks;
    }

    /// <summary>
    /// A switch takes the first matching case, so HeadingBlock and CodeBlock must stay above the
    /// general LeafBlock case, and the specific container types above ContainerBlock.
    /// </summary>
    private static void AddMarkdown(ContainerBlock container, List<Block> blocks, double indent)
    {
        foreach (var block in container)
        {
            switch (block)
            {
                case HeadingBlock heading:
                    // Heading levels 3 to 6 all share the Heading3 style.
                    var style = heading.Level switch { 1 => Style.Heading1, 2 => Style.Heading2, _ => Style.Heading3 };
                    blocks.Add(new Block(InlineText(heading.Inline), style, indent));
                    break;
                case CodeBlock code:
                    blocks.Add(new Block(code.Lines.ToString(), Style.Code, indent));
                    break;
                case ThematicBreakBlock:
                    blocks.Add(new Block(string.Empty, Style.Rule, indent));
                    break;
                case LeafBlock leaf:
                    // A leaf without parsed inlines has its source lines reduced to plain text; a
                    // result with no characters adds no block.
                    var text = leaf.Inline is null ? ExportService.HtmlToPlainText(leaf.Lines.ToString()) : InlineText(leaf.Inline);
                    if (text.Length > 0) blocks.Add(new Block(text, Style.Body, indent));
                    break;
                case ListBlock list:
                    // Numbering starts at the list's own first number, or 1 when there is none: a
                    // list written from 3. marks its items 3., 4., 5.
                    var number = int.TryParse(list.OrderedStart, out var start) ? start : 1;
                    foreach (var item in list.OfType<ContainerBlock>())
                        AddMarked(item, list.IsOrdered ? $"{number++}." : "•", blocks, indent + IndentStep);
                    break;
                case FootnoteGroup group:
                    foreach (var footnote in group.OfType<Footnote>())
                        AddMarked(footnote, $"[{footnote.Order}]", blocks, indent);
                    break;
                case Table table:
                    foreach (var row in table.OfType<TableRow>())
                    {
                        // Each cell's paragraphs are joined with a space, and the cells with a
                        // spaced bar, so a whole row prints as one line of text.
                        var cells = row.OfType<TableCell>().Select(c => string.Join(" ", c.OfType<LeafBlock>().Select(l => InlineText(l.Inline))));
                        // Header rows reuse the bold Heading3 font, which also gives them the
                        // extra heading space above.
                        blocks.Add(new Block(string.Join("  |  ", cells), row.IsHeader ? Style.Heading3 : Style.Body, indent));
                    }
                    break;
                case ContainerBlock inner:
                    // Only block quotes add indent; other containers pass theirs through
                    // unchanged.
                    AddMarkdown(inner, blocks, inner is QuoteBlock ? indent + IndentStep : indent);
                    break;
            }
        }
    }

    /// <summary>
    /// Prefixes the marker to the first block the item produced; an item that yields no blocks gets
    /// no marker.
    /// </summary>
    private static void AddMarked(ContainerBlock item, string marker, List<Block> blocks, double indent)
    {
        var first = blocks.Count;
        AddMarkdown(item, blocks, indent);
        if (blocks.Count > first)
            blocks[first] = blocks[first] with { Text = marker + " " + blocks[first].Text };
    }

    private static string InlineText(ContainerInline? inline)
    {
        var sb = new StringBuilder();
        AppendInline(inline, sb);
        return sb.ToString();
    }

    /// <summary>
    /// Emphasis and link containers contribute their children's text, and autolinks show their URL.
    /// Footnote references show their number in brackets, and back-links are dropped.
    /// </summary>
    private static void AppendInline(Inline? inline, StringBuilder sb)
    {
        switch (inline)
        {
            case LiteralInline literal: sb.Append(literal.Content.ToString()); break;
            case CodeInline code: sb.Append(code.Content); break;
            case LineBreakInline lineBreak: sb.Append(lineBreak.IsHard ? '\n' : ' '); break;
            case HtmlEntityInline entity: sb.Append(entity.Transcoded.ToString()); break;
            case AutolinkInline link: sb.Append(link.Url); break;
            case FootnoteLink footnote:
                if (!footnote.IsBackLink) sb.Append('[').Append(footnote.Footnote.Order).Append(']');
                break;
            case ContainerInline container:
                foreach (var child in container) AppendInline(child, sb);
                break;
        }
    }

    /// <summary>Lays blocks out top to bottom, wrapping lines and starting new pages as they fill.</summary>
    private sealed class PageWriter(PdfDocument document)
    {
        private XGraphics? _gfx;
        /// <summary>
        /// The top of the next line to draw, in points from the top of the page.
        /// </summary>
        private double _y;
        private double _width;
        private double _bottom;

        /// <summary>
        /// NewPage must run first, because it sets the width and bottom that every check below
        /// depends on.
        /// </summary>
        public void Write(IReadOnlyList<Block> blocks)
        {
            var gfx = NewPage();
            foreach (var block in blocks)
            {
                var font = FontFor(block.Style);
                var lineHeight = font.GetHeight();
                if (block.Style is Style.Heading1 or Style.Heading2 or Style.Heading3)
                    _y += lineHeight * 0.4;

                if (block.Style == Style.Rule)
                {
                    // Any line that would cross the bottom margin starts a new page and is drawn
                    // at its top, so a long block can split across pages.
                    if (_y + lineHeight > _bottom) gfx = NewPage();
                    gfx.DrawLine(XPens.Gray, Margin + block.Indent, _y + lineHeight / 2, Margin + _width, _y + lineHeight / 2);
                    _y += lineHeight;
                    continue;
                }

                foreach (var line in Wrap(gfx, block.Text, font, _width - block.Indent))
                {
                    if (_y + lineHeight > _bottom) gfx = NewPage();
                    gfx.DrawString(line, font, XBrushes.Black, Margin + block.Indent, _y, XStringFormats.TopLeft);
                    _y += lineHeight;
                }
                // Half a line of space separates consecutive blocks.
                _y += lineHeight * 0.5;
            }
            // Releases the graphics of the last page, which no later NewPage call will dispose.
            _gfx?.Dispose();
        }

        private XGraphics NewPage()
        {
            _gfx?.Dispose();
            var page = document.AddPage();
            _width = page.Width.Point - 2 * Margin;
            _bottom = page.Height.Point - Margin;
            _y = Margin;
            return _gfx = XGraphics.FromPdfPage(page);
        }

        private static XFont FontFor(Style style) => style switch
        {
            Style.Heading1 => new XFont(BodyFamily, 18, XFontStyleEx.Bold),
            Style.Heading2 => new XFont(BodyFamily, 15, XFontStyleEx.Bold),
            Style.Heading3 => new XFont(BodyFamily, 12.5, XFontStyleEx.Bold),
            Style.Code => new XFont(CodeFamily, 9.5),
            _ => new XFont(BodyFamily, 11)
        };

        /// <summary>Splits text into lines no wider than <paramref name="width"/>: at spaces, or inside a word longer than a line.</summary>
        private static IEnumerable<string> Wrap(XGraphics gfx, string text, XFont font, double width)
        {
            // Each newline starts a new line, trailing newlines are dropped, and tabs become four
            // spaces before measuring.
            foreach (var rawLine in text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
            {
                var hardLine = rawLine.Replace("\t", "    ");
                if (gfx.MeasureString(hardLine, font).Width <= width)
                {
                    yield return hardLine;
                    continue;
                }

                var current = string.Empty;
                // Greedy fill: words are added while the line still fits, and the word that
                // overflows starts the next line.
                foreach (var word in hardLine.Split(' '))
                {
                    var candidate = current.Length == 0 ? word : current + " " + word;
                    if (gfx.MeasureString(candidate, font).Width <= width)
                    {
                        current = candidate;
                        continue;
                    }
                    if (current.Length > 0) yield return current;

                    current = word;
                    // A word wider than the line is cut into the longest prefixes that fit; at
                    // least one character is emitted each round, so the loop always ends.
                    while (current.Length > 1 && gfx.MeasureString(current, font).Width > width)
                    {
                        var fit = current.Length - 1;
                        while (fit > 1 && gfx.MeasureString(current[..fit], font).Width > width) fit--;
                        yield return current[..fit];
                        current = current[fit..];
                    }
                }
                // The last partial line still has to be emitted after the word loop.
                yield return current;
            }
        }
    }
}
