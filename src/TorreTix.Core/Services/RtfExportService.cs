/*
 * Turns Markdown, HTML or plain text into a small RTF document and can write it to disk.
 * ConvertToRtf picks a body builder by source format and wraps the result in a fixed header and a
 * closing brace; HTML is reduced to plain text first. The Markdown path works line by line, while
 * the plain-text path works on blocks separated by blank lines. Every piece of source text passes
 * through EscapeRtf, so the output contains only ASCII characters.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TorreTix.Core.Services;

/// <summary>
/// Converts document content (Markdown, plain text) to RTF format.
/// </summary>
public class RtfExportService
{
    private const string RtfHeader = @"{\rtf1\ansi\deff0\uc1{\fonttbl{\f0\fswiss\fcharset0 Segoe UI;}{\f1\fmodern\fcharset0 Consolas;}}{\colortbl ;\red0\green0\blue0;\red51\green51\blue51;}" + "\r\n";
    private const string RtfFooter = "}";

    /// <summary>
    /// Converts content to RTF format.
    /// </summary>
    public string ConvertToRtf(string content, ExportFormat sourceFormat)
    {
        if (string.IsNullOrEmpty(content))
        {
            return RtfHeader + RtfFooter;
        }

        var rtfBody = sourceFormat switch
        {
            ExportFormat.Markdown => ConvertMarkdownBody(content),
            ExportFormat.Html => ConvertPlainTextBody(ExportService.HtmlToPlainText(content)),
            _ => ConvertPlainTextBody(content),
        };

        return RtfHeader + rtfBody + RtfFooter;
    }

    /// <summary>
    /// Exports content to RTF format file.
    /// </summary>
    public void ExportToRtf(string content, ExportFormat sourceFormat, string outputPath)
    {
        var rtf = ConvertToRtf(content, sourceFormat);
        File.WriteAllText(outputPath, rtf, Encoding.ASCII);
    }

    private static string ConvertPlainTextBody(string text)
    {
        var sb = new StringBuilder();
        // Splits on blank lines: "a\nb\n\nc" gives the paragraphs "a\nb" and "c", and the single
        // newline inside the first becomes a \line break. \fs22 is 11 pt, since RTF font sizes are
        // in half points.
        var blocks = text.Split(["\r\n\r\n", "\n\n"], StringSplitOptions.None);
        foreach (var block in blocks)
        {
            // Escaping must happen before \line is inserted, or the backslash of \line would be
            // doubled.
            var line = EscapeRtf(block.Replace("\r\n", "\n")).Replace("\n", @"\line ");
            sb.Append(@"\pard\fs22 ");
            sb.Append(line);
            sb.Append(@"\par");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static string ConvertMarkdownBody(string markdown)
    {
        var sb = new StringBuilder();
        var lines = markdown.Split('\n');

        foreach (var rawLine in lines)
        {
            // Splitting on '\n' and then trimming '\r' handles both LF and CRLF input.
            var line = rawLine.TrimEnd('\r');

            // Headers
            if (line.StartsWith("######"))
            {
                // Prefixes are tested longest first so that "##" is not taken by the "#" branch.
                // No space is needed after the hashes, and levels five and six share the same
                // size, 12 pt.
                AppendHeading(sb, line[6..].Trim(), 24);
            }
            else if (line.StartsWith("#####"))
            {
                AppendHeading(sb, line[5..].Trim(), 24);
            }
            else if (line.StartsWith("####"))
            {
                AppendHeading(sb, line[4..].Trim(), 26);
            }
            else if (line.StartsWith("###"))
            {
                AppendHeading(sb, line[3..].Trim(), 28);
            }
            else if (line.StartsWith("##"))
            {
                AppendHeading(sb, line[2..].Trim(), 32);
            }
            else if (line.StartsWith("#"))
            {
                AppendHeading(sb, line[1..].Trim(), 40);
            }
            // Bullet lists
            else if (line.TrimStart().StartsWith("- ") || line.TrimStart().StartsWith("* "))
            {
                var content = line.TrimStart();
                content = content[2..];
                // Hanging indent: the text sits 720 twips in, and the first line starts 360 twips
                // left of that, where the bullet goes.
                sb.Append(@"\pard\li720\fi-360\fs22 \bullet  ");
                sb.Append(FormatInlineMarkdown(content));
                sb.Append(@"\par");
                sb.AppendLine();
            }
            // Numbered lists
            else if (Regex.IsMatch(line.TrimStart(), @"^\d+\.\s"))
            {
                var match = Regex.Match(line.TrimStart(), @"^(\d+)\.\s(.*)");
                if (match.Success)
                {
                    sb.Append(@"\pard\li720\fi-360\fs22 ");
                    sb.Append(EscapeRtf(match.Groups[1].Value + ". "));
                    sb.Append(FormatInlineMarkdown(match.Groups[2].Value));
                    sb.Append(@"\par");
                    sb.AppendLine();
                }
            }
            // Horizontal rule
            else if (Regex.IsMatch(line, @"^\s*(-{3,}|\*{3,})\s*$"))
            {
                sb.Append(@"\pard\brdrb\brdrs\brdrw10\brsp20\fs22 \par");
                sb.AppendLine();
            }
            // Empty line
            else if (string.IsNullOrWhiteSpace(line))
            {
                // Each blank line becomes its own empty paragraph, so runs of blank lines keep
                // their vertical spacing.
                sb.Append(@"\pard\fs22 \par");
                sb.AppendLine();
            }
            // Regular paragraph
            else
            {
                sb.Append(@"\pard\fs22 ");
                sb.Append(FormatInlineMarkdown(line));
                sb.Append(@"\par");
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }

    private static void AppendHeading(StringBuilder sb, string text, int fontSize)
    {
        // Heading text is escaped but not passed through FormatInlineMarkdown, so emphasis markers
        // stay literal.
        sb.Append($@"\pard\b\fs{fontSize} ");
        sb.Append(EscapeRtf(text));
        sb.Append(@"\b0\par");
        sb.AppendLine();
    }

    /// <summary>
    /// Escaping comes first because the replacements below insert control words whose backslashes
    /// must survive. Longer markers are replaced before shorter ones; otherwise the "**" pattern
    /// would split "***x***". The space after each control word ends it, so "**a**" becomes "\b
    /// a\b0 ".
    /// </summary>
    private static string FormatInlineMarkdown(string text)
    {
        // Escape RTF special chars first
        var formatted = EscapeRtf(text);

        // Bold+italic
        formatted = Regex.Replace(formatted, @"\*\*\*(.+?)\*\*\*", @"\b\i $1\i0\b0 ");
        formatted = Regex.Replace(formatted, @"___(.+?)___", @"\b\i $1\i0\b0 ");

        // Bold
        formatted = Regex.Replace(formatted, @"\*\*(.+?)\*\*", @"\b $1\b0 ");
        formatted = Regex.Replace(formatted, @"__(.+?)__", @"\b $1\b0 ");

        // Italic
        formatted = Regex.Replace(formatted, @"\*(.+?)\*", @"\i $1\i0 ");
        // The lookarounds stop underscores inside words such as snake_case from turning into
        // italics. Code spans are handled after this step, so asterisks between backticks have
        // already been converted.
        formatted = Regex.Replace(formatted, @"(?<!\w)_(.+?)_(?!\w)", @"\i $1\i0 ");

        // Code spans — use monospace font
        formatted = Regex.Replace(formatted, @"`(.+?)`", @"\f1 $1\f0 ");

        return formatted;
    }

    private static string EscapeRtf(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '\\':
                    sb.Append(@"\\");
                    break;
                case '{':
                    sb.Append(@"\{");
                    break;
                case '}':
                    sb.Append(@"\}");
                    break;
                default:
                    if (ch > 127)
                    {
                        // Encode as RTF unicode escape
                        var codepoint = (int)ch;
                        if (ch > 32767)
                        {
                            codepoint -= 65536;
                        }
                        sb.Append(@"\u");
                        sb.Append(codepoint);
                        sb.Append('?');
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                    break;
            }
        }
        return sb.ToString();
    }
}
