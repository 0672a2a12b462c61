using System.Text;
using System.Text.RegularExpressions;
using TorreTix.Core.Interfaces;

namespace TorreTix.Core.Services;

/// <summary>
/// Converts plain text into Spintax text by replacing content words with
/// {word|synonym1|synonym2|...} using thesaurus lookups.
/// </summary>
public partial class BulkSpintaxifyService
{
    private readonly IThesaurusService _thesaurus;

    public BulkSpintaxifyService(IThesaurusService thesaurus)
    {
        _thesaurus = thesaurus;
    }

    /// <summary>
    /// Converts <paramref name="text"/> into Spintax format.
    /// Each word with thesaurus entries gets its synonyms appended inside curly braces.
    /// </summary>
    public string Spintaxify(string text, int maxSynonymsPerWord = 3)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // Without a loaded thesaurus, the input is returned unchanged.
        if (!_thesaurus.IsLoaded)
            return text;

        var result = new StringBuilder(text.Length * 2);
        int lastEnd = 0;

        // ASCII letters only. A letter run touching a digit or non-ASCII letter has no word
        // boundary there, so words like "abc1" or "café" are copied unchanged, and "don't" yields
        // "don" and "t".
        foreach (Match match in WordPattern().Matches(text))
        {
            // Append gap between previous match and this one
            if (match.Index > lastEnd)
                result.Append(text, lastEnd, match.Index - lastEnd);

            var originalWord = match.Value;
            var thesaurusLookup = _thesaurus.Lookup(originalWord);
            var synonyms = new List<string>();
            // Starts with the original word and ignores case, so a synonym that differs only in
            // case, or one repeated in another sense, is skipped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { originalWord };

            foreach (var sense in thesaurusLookup)
            {
                foreach (var syn in sense.Synonyms)
                {
                    if (seen.Add(syn))
                    {
                        synonyms.Add(syn);
                        // The first synonym is added before this check, so a limit of 0 or less
                        // still allows one synonym.
                        if (synonyms.Count >= maxSynonymsPerWord)
                            break;
                    }
                }
                // The inner break only leaves the synonym loop, so this check stops the scan of
                // later senses too.
                if (synonyms.Count >= maxSynonymsPerWord)
                    break;
            }

            if (synonyms.Count > 0)
            {
                // Output has the form "{word|syn1|syn2}", with the original word always first.
                result.Append('{');
                result.Append(originalWord);
                foreach (var syn in synonyms)
                {
                    result.Append('|');
                    result.Append(syn);
                }
                result.Append('}');
            }
            else
            {
                result.Append(originalWord);
            }

            lastEnd = match.Index + match.Length;
        }

        // Append remaining text after last match
        if (lastEnd < text.Length)
            result.Append(text, lastEnd, text.Length - lastEnd);

        return result.ToString();
    }

    [GeneratedRegex(@"\b[a-zA-Z]+\b")]
    private static partial Regex WordPattern();
}
