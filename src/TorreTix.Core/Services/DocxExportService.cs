/*
 * Converts editor text to a Word document with the Open XML SDK. Markdown is parsed by Markdig and
 * walked block by block and inline by inline into paragraphs and formatted runs; HTML is reduced
 * to plain text and, like plain text, written one paragraph per line. Each paragraph's start
 * offset is recorded so that AddComments can hang every annotation on the paragraph it starts in.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Markdig;
using Markdig.Extensions.Footnotes;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace TorreTix.Core.Services;

/// <summary>
/// Writes a Markdown, HTML or plain-text document to a .docx file. Editor annotations become
/// Word comments on the paragraph they start in; a bibliography resolves [@key] citations.
/// </summary>
public class DocxExportService
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions().Build();

    /// <summary>
    /// Formatting passed down the inline tree and copied with `with`, so nested emphasis adds to
    /// it. HalfPoints is a Word font size in half-points: 36 is 18 pt.
    /// </summary>
    private sealed record Format(bool Bold = false, bool Italic = false, bool Code = false, int? HalfPoints = null);

    public void ExportToDocx(
        string content,
        ExportFormat sourceFormat,
        string outputPath,
        IReadOnlyList<EditorAnnotation>? annotations = null,
        IReadOnlyList<BibEntry>? bibliography = null)
    {
        content ??= string.Empty;
        var hasBibliography = bibliography is { Count: > 0 };
        // Offsets recorded later refer to the text after this rewriting, so annotation ranges are
        // matched against the rendered Markdown or the converted HTML, not the editor's original
        // text.
        if (hasBibliography && sourceFormat == ExportFormat.Markdown)
        {
            content = CitationRenderingService.Render(content, bibliography!).MarkdownWithFootnotes;
        }
        else if (sourceFormat == ExportFormat.Html)
        {
            // Block-closing tags and <br> become "\n" first, so the text given to HtmlToPlainText
            // has a line break at each block boundary; the branch below splits on "\n".
            content = ExportService.HtmlToPlainText(
                Regex.Replace(content, @"<(br|/p|/h[1-6]|/li|/div|/tr)\b[^>]*>", "\n", RegexOptions.IgnoreCase));
        }

        using var doc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());
        var body = mainPart.Document.Body!;

        // Source offset where each paragraph starts, to anchor annotations.
        var paragraphs = new List<(int Offset, Paragraph Paragraph)>();

        if (sourceFormat == ExportFormat.Markdown)
        {
            foreach (var block in Markdown.Parse(content, Pipeline))
                AppendBlock(body, block, paragraphs, prefix: null);
        }
        else
        {
            // Offsets count the raw line, including a trailing '\r', plus the '\n' removed by
            // Split: for "ab\r\ncd" the lines start at 0 and 4.
            var offset = 0;
            foreach (var line in content.Split('\n'))
            {
                var paragraph = NewParagraph(body, paragraphs, offset);
                AppendRun(paragraph, line.TrimEnd('\r'), new Format());
                offset += line.Length + 1;
            }
            // Reached only for HTML or plain text. Every bibliography paragraph gets offset
            // content.Length, so an annotation at or past the end lands on the last of them.
            if (hasBibliography)
            {
                AppendRun(NewParagraph(body, paragraphs, content.Length), "Bibliography", new Format(Bold: true, HalfPoints: 28));
                // Each formatted entry is parsed as Markdown, and only its first paragraph's
                // inlines are written; an entry with no paragraph leaves an empty one.
                foreach (var entry in bibliography!)
                    AppendInlines(NewParagraph(body, paragraphs, content.Length), Markdown.Parse(CitationRenderingService.FormatEntry(entry), Pipeline)
                        .Descendants<ParagraphBlock>().FirstOrDefault()?.Inline, new Format());
            }
        }

        // Empty Markdown yields no blocks; this keeps one paragraph in the body and provides the
        // paragraphs[0] that AddComments falls back on.
        if (paragraphs.Count == 0)
            NewParagraph(body, paragraphs, 0);

        if (annotations is { Count: > 0 })
            AddComments(mainPart, annotations, paragraphs);
    }

    private static Paragraph NewParagraph(Body body, List<(int, Paragraph)> paragraphs, int offset)
    {
        var paragraph = body.AppendChild(new Paragraph());
        paragraphs.Add((offset, paragraph));
        return paragraph;
    }

    /// <summary>
    /// prefix is a list marker or footnote number; only the ParagraphBlock case writes it,
    /// ContainerBlock passes it down, and the other cases drop it.
    /// </summary>
    private static void AppendBlock(Body body, Block block, List<(int, Paragraph)> paragraphs, string? prefix)
    {
        switch (block)
        {
            case HeadingBlock heading:
            {
                var paragraph = NewParagraph(body, paragraphs, heading.Span.Start);
                // In half-points: level 1 is 18 pt, 2 is 15 pt, 3 is 13 pt and deeper levels 12
                // pt.
                var size = heading.Level switch { 1 => 36, 2 => 30, 3 => 26, _ => 24 };
                AppendInlines(paragraph, heading.Inline, new Format(Bold: true, HalfPoints: size));
                break;
            }
            case ParagraphBlock para:
            {
                var paragraph = NewParagraph(body, paragraphs, para.Span.Start);
                if (prefix != null)
                {
                    // A left indent of 360 twentieths of a point (a quarter inch), added before
                    // any run because paragraph properties come first in a paragraph.
                    paragraph.AppendChild(new ParagraphProperties(new Indentation { Left = "360" }));
                    AppendRun(paragraph, prefix, new Format());
                }
                AppendInlines(paragraph, para.Inline, new Format());
                break;
            }
            case CodeBlock code:
            {
                foreach (var line in code.Lines.ToString().Split('\n'))
                    AppendRun(NewParagraph(body, paragraphs, code.Span.Start), line.TrimEnd('\r'), new Format(Code: true));
                break;
            }
            case ListBlock list:
            {
                // OrderedStart is text: a start of "3" numbers the items 3., 4., and so on, while
                // a missing or non-numeric start begins at 1.
                var number = int.TryParse(list.OrderedStart, out var start) ? start : 1;
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    var marker = list.IsOrdered ? $"{number++}. " : "• ";
                    foreach (var child in item)
                    {
                        AppendBlock(body, child, paragraphs, marker);
                        // Only an item's first block carries the marker, and later blocks get
                        // three spaces. A nested ListBlock ignores this prefix and writes its own
                        // markers.
                        marker = "   ";
                    }
                }
                break;
            }
            case Markdig.Extensions.Footnotes.Footnote footnote:
            {
                // Every block of a footnote gets the same "[n] " prefix, which matches the
                // references that AppendInlines writes.
                foreach (var child in footnote)
                    AppendBlock(body, child, paragraphs, $"[{footnote.Order}] ");
                break;
            }
            case LinkReferenceDefinition:
                break;
            case ThematicBreakBlock:
                NewParagraph(body, paragraphs, block.Span.Start);
                break;
            // The first matching case wins, so ListBlock and Footnote above take precedence over
            // this general container case, just as the specific leaf blocks do over LeafBlock.
            case ContainerBlock container:
            {
                foreach (var child in container)
                    AppendBlock(body, child, paragraphs, prefix);
                break;
            }
            case LeafBlock leaf:
            {
                var paragraph = NewParagraph(body, paragraphs, leaf.Span.Start);
                if (leaf.Inline != null)
                    AppendInlines(paragraph, leaf.Inline, new Format());
                else
                    AppendRun(paragraph, leaf.Lines.ToString(), new Format());
                break;
            }
        }
    }

    /// <summary>
    /// Walks the inline tree in order and appends runs to one paragraph; an inline with no case,
    /// such as raw HTML, adds nothing.
    /// </summary>
    private static void AppendInlines(Paragraph paragraph, ContainerInline? container, Format format)
    {
        if (container is null) return;
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    AppendRun(paragraph, literal.Content.ToString(), format);
                    break;
                case CodeInline code:
                    AppendRun(paragraph, code.Content, format with { Code = true });
                    break;
                case LineBreakInline:
                    // Markdig uses LineBreakInline for both soft and hard breaks, so both become a
                    // Word break.
                    paragraph.AppendChild(new Run(new Break()));
                    break;
                case HtmlEntityInline entity:
                    AppendRun(paragraph, entity.Transcoded.ToString(), format);
                    break;
                case AutolinkInline autolink:
                    // The URL is written as plain text. Ordinary links are ContainerInlines and
                    // reach the last case, which keeps their text and drops their target.
                    AppendRun(paragraph, autolink.Url, format);
                    break;
                case FootnoteLink link:
                    // Back links are skipped, and a reference prints its number, as "[2]".
                    if (!link.IsBackLink)
                        AppendRun(paragraph, $"[{link.Footnote.Order}]", format);
                    break;
                case EmphasisInline emphasis:
                    // With '*' or '_', a double delimiter adds bold and a single one italic; other
                    // delimiters, such as '~', keep the outer format. In "**a *b***", b is both
                    // bold and italic.
                    AppendInlines(paragraph, emphasis, emphasis.DelimiterChar is not ('*' or '_') ? format : emphasis.DelimiterCount >= 2
                        ? format with { Bold = true }
                        : format with { Italic = true });
                    break;
                case ContainerInline child:
                    AppendInlines(paragraph, child, format);
                    break;
            }
        }
    }

    private static void AppendRun(Paragraph paragraph, string text, Format format)
    {
        var properties = new RunProperties();
        if (format.Code) properties.Append(new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" });
        if (format.Bold) properties.Append(new Bold());
        if (format.Italic) properties.Append(new Italic());
        if (format.HalfPoints is { } size) properties.Append(new FontSize { Val = size.ToString() });

        // Preserve keeps leading and trailing spaces, such as the three-space continuation marker
        // or the space before an emphasized word.
        paragraph.AppendChild(new Run(properties,
            new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
    }

    /// <summary>
    /// Adds one Word comment per annotation, with ids 0, 1, 2 and so on in list order. A comment
    /// spans the whole paragraph the annotation starts in, not its exact range.
    /// </summary>
    private static void AddComments(MainDocumentPart mainPart, IReadOnlyList<EditorAnnotation> annotations,
        List<(int Offset, Paragraph Paragraph)> paragraphs)
    {
        var commentsPart = mainPart.AddNewPart<WordprocessingCommentsPart>();
        commentsPart.Comments = new Comments();

        var id = 0;
        foreach (var annotation in annotations)
        {
            var commentId = (id++).ToString();
            var text = annotation.Type switch
            {
                AnnotationType.Insert => $"Inserted: {annotation.ReplacementText}",
                AnnotationType.Delete => $"Deleted: {annotation.OriginalText}",
                _ => annotation.CommentText
            };
            if (annotation.IsResolved) text += " (resolved)";

            commentsPart.Comments.AppendChild(new Comment(new Paragraph(new Run(new Text(text))))
            {
                Id = commentId,
                Author = annotation.Author,
                Date = annotation.CreatedAt
            });

            // Takes the last paragraph recorded at or before RangeStart. A default tuple has a
            // null Paragraph, so an annotation starting before every offset falls back to the
            // first paragraph.
            var paragraph = paragraphs.LastOrDefault(p => p.Offset <= annotation.RangeStart).Paragraph
                ?? paragraphs[0].Paragraph;
            // Inserting before the first run keeps any ParagraphProperties, such as a list indent,
            // as the first child; an empty paragraph just gets the marker appended.
            var firstRun = paragraph.Elements<Run>().FirstOrDefault();
            if (firstRun != null)
                paragraph.InsertBefore(new CommentRangeStart { Id = commentId }, firstRun);
            else
                paragraph.AppendChild(new CommentRangeStart { Id = commentId });
            paragraph.AppendChild(new CommentRangeEnd { Id = commentId });
            paragraph.AppendChild(new Run(new CommentReference { Id = commentId }));
        }
    }
}
