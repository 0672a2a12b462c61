using System.Text;

namespace TorreTix.UI.Services;

/// <summary>
/// Turns a <c>RelayCommand</c> property name (e.g.
/// <c>ShowMarkdownPreviewCommand</c>) into a user-facing label
/// (<c>"Show Markdown Preview"</c>).
///
/// <para>
/// A trailing <c>"Command"</c> is stripped if present, then CamelCase is
/// split into words with a small acronym preservation list so
/// <c>AIAssist</c> stays <c>"AI Assist"</c> rather than rendering as
/// <c>"A I Assist"</c>.
/// </para>
///
/// <para>
/// Group-prefix-stripping pulls the leading noun out of multi-command
/// families, so <c>WordPressLoadCommand</c> becomes
/// <c>"WordPress: Load"</c> and every WordPress command shares the same
/// <c>"WordPress"</c> prefix in the palette.
/// </para>
/// </summary>
public static class CommandTitleDeriver
{
    // Two-letter / three-letter acronyms that should not be split between
    // every character when they appear in CamelCase identifiers.
    private static readonly HashSet<string> Acronyms = new(StringComparer.OrdinalIgnoreCase)
    {
        "AI", "API", "URL", "URI", "PDF", "DOCX", "RTF", "HTML", "JSON",
        "XML", "CSV", "RSS", "OPML", "SEO", "ATS", "WP", "SMTP", "OCR",
        "ID", "UI", "OS"
    };

    // Group prefixes that appear at the start of every command in their
    // feature family. The first matching prefix wins.
    private static readonly string[] GroupPrefixes = new[]
    {
        "WordPress", "Email", "Resume", "PDF", "AI", "WP"
    };

    /// <summary>
    /// Convert a command property name into a
    /// human-readable title. Strips a trailing <c>"Command"</c> suffix (if
    /// present), splits CamelCase into space-separated words, pulls a
    /// recognised group prefix into a <c>"Group: rest"</c> form, and
    /// returns the resulting string.
    /// </summary>
    public static string DeriveTitle(string propertyName)
    {
        // Null or whitespace-only input yields an empty title.
        if (string.IsNullOrWhiteSpace(propertyName))
            return string.Empty;

        // Accept names both with and without the "Command" suffix.
        var name = propertyName.EndsWith("Command", StringComparison.Ordinal)
            ? propertyName[..^"Command".Length]
            : propertyName;

        string? group = null;
        // Array order matters because the first match wins, so "WordPress" must stay ahead of
        // "WP".
        foreach (var prefix in GroupPrefixes)
        {
            // The match ignores case, but the next character must be upper-case. "AiWriteCommand"
            // becomes "AI: Write", while "Emails" is not split because 's' is lower-case.
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && name.Length > prefix.Length
                && char.IsUpper(name[prefix.Length]))
            {
                // The group label takes the array's spelling, not the input's casing.
                group = NormaliseAcronym(prefix);
                name = name[prefix.Length..];
                break;
            }
        }

        var split = SplitCamelCase(name);

        return group == null ? split : $"{group}: {split}";
    }

    /// <summary>
    /// Inserts a space before every upper-case character that begins a new
    /// word (transition from lower to upper, or from upper-with-following-
    /// lower to upper). Normalises acronyms back into uppercase forms from
    /// <see cref="Acronyms"/> so that "AIAssist" reads "AI Assist".
    /// </summary>
    public static string SplitCamelCase(string input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        var sb = new StringBuilder(input.Length + 8);
        for (var i = 0; i < input.Length; i++)
        {
            var c = input[i];
            // The first character never gets a space. A digit before a capital never triggers a
            // break, so "Save2Pdf" stays one word.
            if (i > 0 && char.IsUpper(c))
            {
                var prev = input[i - 1];
                var next = i + 1 < input.Length ? input[i + 1] : '\0';
                // Break before c when:
                //  (a) the previous character was lower-case ("aB" → "a B")
                //  (b) the previous character was upper AND the next
                //      character is lower -- this is the start of a new
                //      word that follows an acronym ("AIAssist" → "AI Assist",
                //      "PDFKit" → "PDF Kit")
                if (char.IsLower(prev) || (char.IsUpper(prev) && next != '\0' && char.IsLower(next)))
                    sb.Append(' ');
            }
            sb.Append(c);
        }

        // After inserting spaces, run each word through acronym normalisation
        // so "Ai" → "AI", "Api" → "API", etc. Fail-open: unknown words pass
        // through unchanged.
        var words = sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
            words[i] = NormaliseAcronym(words[i]);

        return string.Join(" ", words);
    }

    private static string NormaliseAcronym(string word)
    {
        if (string.IsNullOrEmpty(word))
            return word;
        // Exact-match check first so words like "Ai" are promoted to "AI".
        if (Acronyms.Contains(word))
            return word.ToUpperInvariant();
        // Capitalise the first letter of any lower-case-leading word.
        if (char.IsLower(word[0]))
            return char.ToUpperInvariant(word[0]) + word[1..];
        return word;
    }

    /// <summary>
    /// Derives a category label from a ViewModel property. Strips a trailing
    /// <c>"ViewModel"</c> suffix and splits on CamelCase, so
    /// <c>WritingAreaViewModel</c> becomes <c>"Writing Area"</c> and
    /// <c>AiWritingViewModel</c> becomes <c>"AI Writing"</c>.
    /// </summary>
    public static string DeriveCategory(string viewModelPropertyName)
    {
        // Null or blank names fall into the "Other" category.
        if (string.IsNullOrWhiteSpace(viewModelPropertyName))
            return "Other";

        // The suffix check is case-sensitive, so "Viewmodel" is not stripped.
        var name = viewModelPropertyName.EndsWith("ViewModel", StringComparison.Ordinal)
            ? viewModelPropertyName[..^"ViewModel".Length]
            : viewModelPropertyName;

        return SplitCamelCase(name);
    }
}
