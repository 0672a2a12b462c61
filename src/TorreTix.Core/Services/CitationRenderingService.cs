using System.Text;
using System.Text.RegularExpressions;

namespace TorreTix.Core.Services;

/// <summary>
/// Result of a single rendered citation: the literal <c>[^N]</c> marker that
/// landed in the markdown, plus the source <see cref="BibEntry"/>.
/// </summary>
public sealed record RenderedCitation(int Number, BibEntry Entry);

/// <summary>
/// Output of the citation renderer: rewritten markdown (with footnote markers
/// in place of <c>[@key]</c>) and the ordered, deduplicated list of citations
/// the consumer can display in a Bibliography section.
/// </summary>
public sealed record CitationRenderResult(
    string MarkdownWithFootnotes,
    IReadOnlyList<RenderedCitation> CitationsUsed);

/// <summary>
/// Translates inline <c>[@key]</c> citation markers in a markdown document
/// into Markdown footnote references (<c>[^1]</c>, <c>[^2]</c>...) in the
/// order they first appear. Multi-key markers (<c>[@a; @b]</c>) are expanded
/// into adjacent footnote refs. Unknown keys are replaced with <c>[?]</c>.
/// </summary>
public static class CitationRenderingService
{
    private static readonly Regex CitationPattern = new(@"\[@(?<keys>[A-Za-z0-9_\-:.]+(?:\s*;\s*@[A-Za-z0-9_\-:.]+)*)\]", RegexOptions.Compiled);

    /// <summary>
    /// Rewrites <paramref name="markdownSource"/> by numbering every canonical
    /// citation occurrence in order of first appearance and appending a
    /// <c>## Bibliography</c> block at the end. The <paramref name="entries"/>
    /// list is the registry that resolves <c>[@key]</c> markers; missing keys
    /// are emitted as <c>[?]</c>.
    /// </summary>
    public static CitationRenderResult Render(string markdownSource, IReadOnlyList<BibEntry> entries)
    {
        if (string.IsNullOrEmpty(markdownSource))
            return new CitationRenderResult(markdownSource ?? string.Empty, Array.Empty<RenderedCitation>());

        // When keys differ only in case, the first entry in the list wins. A null list is treated
        // as empty.
        var entriesByKey = (entries ?? Array.Empty<BibEntry>())
            .GroupBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // A key gets its number on first appearance, and later citations of it reuse that number.
        var orderMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<RenderedCitation>();

        string Replacement(Match match)
        {
            var rawKeys = match.Groups["keys"].Value
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.Trim().TrimStart('@').Trim())
                .Where(k => k.Length > 0)
                .ToList();
            if (rawKeys.Count == 0) return match.Value;

            var sb = new StringBuilder();
            foreach (var key in rawKeys)
            {
                // Unknown keys take no number, so numbers stay consecutive over resolved keys
                // only.
                if (!entriesByKey.TryGetValue(key, out var entry))
                {
                    sb.Append("[?]");
                    continue;
                }
                if (!orderMap.TryGetValue(key, out var number))
                {
                    number = ordered.Count + 1;
                    orderMap[key] = number;
                    ordered.Add(new RenderedCitation(number, entry));
                }
                // A multi-key marker becomes adjacent references, for example "[^1][^2]".
                sb.Append("[^").Append(number).Append(']');
            }
            return sb.ToString();
        }

        var rewritten = CitationPattern.Replace(markdownSource, Replacement);
        // With no resolved key, no Bibliography block is appended, even if "[?]" markers were
        // written.
        if (ordered.Count == 0) return new CitationRenderResult(rewritten, Array.Empty<RenderedCitation>());

        // Append Bibliography block.
        var output = new StringBuilder(rewritten);
        // Ensures exactly one blank line before the heading: nothing is added after "\n\n", one
        // '\n' after "\n", and two otherwise.
        if (!rewritten.EndsWith("\n\n", StringComparison.Ordinal))
        {
            if (rewritten.EndsWith("\n", StringComparison.Ordinal)) output.Append('\n');
            else output.Append("\n\n");
        }
        // AppendLine uses Environment.NewLine, so these lines may end in "\r\n" while the
        // separator above uses '\n'.
        output.AppendLine("## Bibliography");
        output.AppendLine();
        foreach (var c in ordered)
        {
            output.Append("[^").Append(c.Number).Append("]: ");
            output.AppendLine(FormatEntry(c.Entry));
        }

        return new CitationRenderResult(output.ToString(), ordered);
    }

    /// <summary>
    /// Formats one entry as a Bibliography line.
    /// Article entries emit <c>Author. "Title". *Journal*, Year. doi.</c>;
    /// book entries emit <c>Author. *Title*. Publisher, Year.</c>;
    /// online entries emit <c>Author. "Title". URL (accessed Year).</c>;
    /// unknown types fall back to the article format.
    /// </summary>
    public static string FormatEntry(BibEntry entry)
    {
        // A null type is treated as article. Any unrecognised type also falls through to the
        // article format.
        var type = (entry.Type ?? "article").ToLowerInvariant();
        var fields = entry.Fields ?? new Dictionary<string, string>();
        return type switch
        {
            "book" => FormatBook(fields),
            "online" or "misc" or "webpage" => FormatOnline(fields),
            _ => FormatArticle(fields),
        };
    }

    private static string FormatArticle(Dictionary<string, string> f)
    {
        var sb = new StringBuilder();
        AppendField(sb, GetField(f, "author"), ". ");
        var title = GetField(f, "title");
        if (!string.IsNullOrEmpty(title)) sb.Append('"').Append(title).Append("\". ");
        var journal = GetField(f, "journal");
        if (!string.IsNullOrEmpty(journal)) sb.Append('*').Append(journal).Append('*');
        var year = GetField(f, "year");
        if (!string.IsNullOrEmpty(year))
        {
            if (!string.IsNullOrEmpty(journal)) sb.Append(", ");
            sb.Append(year);
        }
        // A final period is added unless the text already ends in '.' or ' '. Example: author
        // "Author" alone gives "Author. " here, then "Author." after Trim.
        if (sb.Length > 0 && sb[^1] is not ('.' or ' ')) sb.Append('.');
        var doi = GetField(f, "doi");
        if (!string.IsNullOrEmpty(doi)) sb.Append(' ').Append(doi).Append('.');
        return sb.ToString().Trim();
    }

    private static string FormatBook(Dictionary<string, string> f)
    {
        var sb = new StringBuilder();
        AppendField(sb, GetField(f, "author"), ". ");
        var title = GetField(f, "title");
        if (!string.IsNullOrEmpty(title)) sb.Append('*').Append(title).Append("*. ");
        var publisher = GetField(f, "publisher");
        if (!string.IsNullOrEmpty(publisher)) sb.Append(publisher);
        var year = GetField(f, "year");
        if (!string.IsNullOrEmpty(year))
        {
            if (!string.IsNullOrEmpty(publisher)) sb.Append(", ");
            sb.Append(year);
        }
        if (sb.Length > 0 && sb[^1] is not ('.' or ' ')) sb.Append('.');
        return sb.ToString().Trim();
    }

    private static string FormatOnline(Dictionary<string, string> f)
    {
        var sb = new StringBuilder();
        AppendField(sb, GetField(f, "author"), ". ");
        var title = GetField(f, "title");
        if (!string.IsNullOrEmpty(title)) sb.Append('"').Append(title).Append("\". ");
        var url = GetField(f, "url");
        if (!string.IsNullOrEmpty(url)) sb.Append(url);
        var year = GetField(f, "year");
        if (!string.IsNullOrEmpty(year))
        {
            if (!string.IsNullOrEmpty(url)) sb.Append(' ');
            sb.Append("(accessed ").Append(year).Append(')');
        }
        if (sb.Length > 0 && sb[^1] is not ('.' or ' ')) sb.Append('.');
        return sb.ToString().Trim();
    }

    private static string GetField(Dictionary<string, string> f, string key)
    {
        if (f is null) return string.Empty;
        // Missing or null fields come back as an empty string, and values are trimmed.
        return f.TryGetValue(key, out var v) ? (v ?? string.Empty).Trim() : string.Empty;
    }

    private static void AppendField(StringBuilder sb, string value, string trailing)
    {
        if (string.IsNullOrEmpty(value)) return;
        sb.Append(value);
        // A value already ending in '.' gets only a space, so "Doe J." does not become "Doe J..".
        if (!value.EndsWith(".", StringComparison.Ordinal)) sb.Append(trailing);
        else sb.Append(' ');
    }
}
