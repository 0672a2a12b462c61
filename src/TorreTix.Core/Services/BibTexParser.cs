using System.Text;

namespace TorreTix.Core.Services;

/// <summary>
/// Parses BibTeX source into <see cref="BibEntry"/> records. Supports the canonical
/// <c>@type{key, field = {value}, ...}</c> shape plus comment lines (<c>% ...</c>),
/// <c>@comment{...}</c>/<c>@preamble{...}</c>/<c>@string{...}</c> blocks (silently dropped),
/// quoted values, and balanced braces inside field values.
/// </summary>
public static class BibTexParser
{
    /// <summary>
    /// Parses a BibTeX string into a list of entries. Garbage between entries is
    /// skipped; malformed entries (missing key / missing closing brace) are skipped
    /// rather than aborting the parse - a forgiving parser is more useful for
    /// hand-curated .bib files that may contain comments or stray text.
    /// </summary>
    public static IReadOnlyList<BibEntry> Parse(string bibtexSource)
    {
        // Null, empty or whitespace-only input yields an empty list.
        if (string.IsNullOrWhiteSpace(bibtexSource)) return Array.Empty<BibEntry>();

        // Strip line comments (% to end of line) before parsing, but only when
        // % is the first char on the line.
        var stripped = StripLineComments(bibtexSource);
        var entries = new List<BibEntry>();
        int i = 0;
        while (i < stripped.Length)
        {
            // Any '@' starts an entry attempt, including one inside stray text between entries.
            int atIdx = stripped.IndexOf('@', i);
            if (atIdx < 0) break;
            // i moves past the '@' before anything can fail, so every abandoned attempt resumes
            // later in the string and the loop always advances.
            i = atIdx + 1;
            // Read entry type (alpha run).
            int typeStart = i;
            while (i < stripped.Length && (char.IsLetterOrDigit(stripped[i]) || stripped[i] == '_')) i++;
            // An '@' with no type characters after it is ignored.
            if (i == typeStart) continue;
            // Lowercased, so "@Article" and "@article" both give "article".
            var type = stripped[typeStart..i].ToLowerInvariant();
            // Skip entry-control blocks (@preamble, @string, @comment) - we don't model them.
            if (type is "preamble" or "string" or "comment")
            {
                // If no '{' follows, SkipBalancedBlock returns the end of the string and parsing
                // stops.
                i = SkipBalancedBlock(stripped, i);
                continue;
            }
            // Skip optional whitespace then require '{'.
            SkipWhitespace(stripped, ref i);
            // A type with no '{' after it is abandoned, and scanning for '@' resumes from here.
            if (i >= stripped.Length || stripped[i] != '{') continue;
            i++; // step past the opening brace
            SkipWhitespace(stripped, ref i);
            // Read the citation key up to the first comma at the entry level.
            int keyStart = i;
            while (i < stripped.Length && stripped[i] != ',' && stripped[i] != '}') i++;
            var key = stripped[keyStart..i].Trim();
            if (string.IsNullOrEmpty(key))
            {
                // Malformed - skip past the entry block.
                i = SkipBalancedBlock(stripped, stripped.LastIndexOf('{', keyStart - 1));
                continue;
            }

            // Field names match case-insensitively. A repeated field keeps the last value read.
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (i < stripped.Length && stripped[i] != '}')
            {
                if (stripped[i] == ',')
                {
                    i++;
                    SkipWhitespace(stripped, ref i);
                    continue;
                }
                // Read the field name up to the next '='.
                int fieldStart = i;
                while (i < stripped.Length && stripped[i] != '=' && stripped[i] != ',' && stripped[i] != '}') i++;
                var fieldName = stripped[fieldStart..i].Trim().ToLowerInvariant();
                // A field name with no '=' ends field parsing. The entry is still added with the
                // fields read so far, and anything after it is only scanned for the next '@'.
                if (i >= stripped.Length || stripped[i] != '=') break; // unterminated field
                i++; // skip '='
                SkipWhitespace(stripped, ref i);
                if (i >= stripped.Length) break;
                string? value = null;
                if (stripped[i] == '"')
                {
                    value = ReadQuoted(stripped, ref i);
                }
                else if (stripped[i] == '{')
                {
                    value = ReadBraced(stripped, ref i);
                }
                else
                {
                    // A bare value such as a number ends at whitespace, ',' or '}'. Its text is
                    // stored as written.
                    int valueStart = i;
                    while (i < stripped.Length && stripped[i] != ',' && stripped[i] != '}' && !char.IsWhiteSpace(stripped[i])) i++;
                    value = stripped[valueStart..i];
                }
                // A value with an empty name is still read, so the position stays aligned on the
                // next field, but it is not stored.
                if (!string.IsNullOrEmpty(fieldName))
                {
                    fields[fieldName] = NormalizeValue(value ?? string.Empty);
                }
                SkipWhitespace(stripped, ref i);
            }
            // Step past the closing brace of the entry.
            if (i < stripped.Length && stripped[i] == '}') i++;
            // Added even when input ends before the closing brace.
            entries.Add(new BibEntry(type, key, fields));
        }
        return entries;
    }

    /// <summary>
    /// Serialises a list of entries back into BibTeX source. Field values are
    /// wrapped in braces with their original text; unpaired closing braces
    /// inside values are escaped.
    /// </summary>
    public static string Serialize(IReadOnlyList<BibEntry> entries)
    {
        // Null or empty input gives an empty string.
        if (entries is null || entries.Count == 0) return string.Empty;
        var sb = new StringBuilder();
        foreach (var entry in entries)
        {
            sb.Append('@').Append(entry.Type).Append('{').Append(entry.Key).AppendLine(",");
            // Fields are written sorted by name, so their order can differ from the source. Every
            // field line ends in a comma; Parse accepts a comma before '}'.
            var orderedFields = entry.Fields.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in orderedFields)
            {
                sb.Append("  ").Append(kv.Key).Append(" = {").Append(EscapeForBraces(kv.Value)).AppendLine("},");
            }
            sb.AppendLine("}");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// '%' starts a comment only as the very first character of a line, not after indentation, so a
    /// '%' mid-line or inside a value is kept. The comment text is removed but its '\n' is kept, so
    /// the line count is unchanged.
    /// </summary>
    private static string StripLineComments(string source)
    {
        var sb = new StringBuilder(source.Length);
        bool atBol = true;
        int i = 0;
        while (i < source.Length)
        {
            char ch = source[i];
            if (atBol && ch == '%')
            {
                // Skip to its newline; stay at BOL for the next iteration so
                // the next char re-runs through the % check.
                while (i < source.Length && source[i] != '\n') i++;
                atBol = true;
                continue;
            }
            sb.Append(ch);
            atBol = ch == '\n' || ch == '\r';
            i++;
        }
        return sb.ToString();
    }

    private static void SkipWhitespace(string s, ref int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
    }

    /// <summary>
    /// Returns the index just past the '}' that matches the first '{' at or after from. If there is
    /// no brace or it never closes, it returns s.Length.
    /// </summary>
    private static int SkipBalancedBlock(string s, int from)
    {
        int i = from;
        // Skip to the first '{' on or after `from`.
        while (i < s.Length && s[i] != '{') i++;
        if (i >= s.Length) return i;
        int depth = 0;
        while (i < s.Length)
        {
            if (s[i] == '{') depth++;
            else if (s[i] == '}')
            {
                depth--;
                if (depth == 0) return i + 1;
            }
            i++;
        }
        return i;
    }

    /// <summary>
    /// Leaves i just past the closing quote. A '"' inside braces does not end the value, and depth
    /// never drops below zero. Backslash pairs are copied with the backslash. An unterminated value
    /// returns the rest of the string.
    /// </summary>
    private static string ReadQuoted(string s, ref int i)
    {
        // Caller already verified s[i] == '"'. Skip the opening quote then
        // walk to the closing '"' that isn't inside a brace pair.
        i++;
        var sb = new StringBuilder();
        int depth = 0;
        while (i < s.Length)
        {
            char ch = s[i];
            if (ch == '\\' && i + 1 < s.Length)
            {
                sb.Append(ch);
                sb.Append(s[i + 1]);
                i += 2;
                continue;
            }
            if (ch == '{') { depth++; sb.Append(ch); i++; continue; }
            if (ch == '}') { depth = Math.Max(0, depth - 1); sb.Append(ch); i++; continue; }
            if (ch == '"' && depth == 0)
            {
                i++;
                return sb.ToString();
            }
            sb.Append(ch);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Leaves i just past the matching '}'. The outer braces are dropped and inner ones kept, so
    /// "{The {X} story}" gives "The {X} story". A backslash pair such as "\}" is copied as-is and
    /// does not close the value.
    /// </summary>
    private static string ReadBraced(string s, ref int i)
    {
        // Caller already verified s[i] == '{'. Read to the matching '}'.
        i++;
        var sb = new StringBuilder();
        int depth = 1;
        while (i < s.Length)
        {
            char ch = s[i];
            if (ch == '\\' && i + 1 < s.Length)
            {
                sb.Append(ch);
                sb.Append(s[i + 1]);
                i += 2;
                continue;
            }
            if (ch == '{') { depth++; sb.Append(ch); i++; continue; }
            if (ch == '}')
            {
                depth--;
                if (depth == 0) { i++; return sb.ToString(); }
                sb.Append(ch);
                i++;
                continue;
            }
            sb.Append(ch);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Collapses every whitespace run, including newlines, to one space and trims. Example: "A\n
    /// B " gives "A B".
    /// </summary>
    private static string NormalizeValue(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        var sb = new StringBuilder(raw.Length);
        bool lastWasSpace = false;
        foreach (char ch in raw)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!lastWasSpace) sb.Append(' ');
                lastWasSpace = true;
            }
            else
            {
                sb.Append(ch);
                lastWasSpace = false;
            }
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// The "\}" written here reads back through ReadBraced with its backslash kept, so a reparsed
    /// value contains "\}".
    /// </summary>
    private static string EscapeForBraces(string value)
    {
        // If the value came in already-balanced we don't need to do anything,
        // but unpaired closing braces are escaped so round-tripping doesn't
        // corrupt subsequent fields.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var sb = new StringBuilder(value.Length);
        int depth = 0;
        foreach (char ch in value)
        {
            if (ch == '{') depth++;
            if (ch == '}')
            {
                if (depth == 0) { sb.Append('\\').Append('}'); continue; }
                depth--;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }
}
