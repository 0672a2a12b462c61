/*
 * Reports words of four or more letters whose estimated syllable count reaches four, as Info
 * hints, apart from a short allowlist. Check runs the regex, drops allowlisted words, and calls
 * the public static EstimateSyllables heuristic on each remaining word.
 */
using System.Text.RegularExpressions;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services.GrammarRules;

public partial class ComplexWordRule : IGrammarRule
{
    private static readonly HashSet<string> Allowlist = new(StringComparer.OrdinalIgnoreCase)
    {
        "technology", "information", "education", "everybody", "anybody",
        "everywhere", "anywhere"
    };

    /// <summary>
    /// Used both as the syllable threshold and as the minimum word length checked.
    /// </summary>
    private const int MinSyllables = 4;

    public IEnumerable<GrammarIssue> Check(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            yield break;

        foreach (Match match in WordPattern().Matches(text))
        {
            var word = match.Value;
            if (word.Length < MinSyllables || Allowlist.Contains(word))
                continue;

            // Example: "complicated" has vowel groups o, i, a and e, so it scores 4 and is
            // reported.
            var syllables = EstimateSyllables(word);
            if (syllables >= MinSyllables)
            {
                yield return new GrammarIssue(
                    match.Index,
                    match.Length,
                    $"Complex word \"{word}\" ({syllables} syllables) — consider a simpler word",
                    null,
                    GrammarRuleId.ComplexWord,
                    GrammarSeverity.Info);
            }
        }
    }

    /// <summary>
    /// Counts runs of consecutive vowels rather than single vowels, so "beautiful" (eau, i, u)
    /// gives 3. Returns 0 for null or empty input and at least 1 otherwise.
    /// </summary>
    public static int EstimateSyllables(string word)
    {
        if (string.IsNullOrEmpty(word))
            return 0;

        word = word.ToLowerInvariant();
        var count = 0;
        var prevIsVowel = false;

        for (var i = 0; i < word.Length; i++)
        {
            var ch = word[i];
            // 'y' counts as a vowel except as the first letter, so "yes" gets one group from its
            // 'e', and "rhythm" gets one from its 'y'.
            var isVowel = ch is 'a' or 'e' or 'i' or 'o' or 'u' ||
                          (ch == 'y' && i > 0);

            if (isVowel && !prevIsVowel)
                count++;

            prevIsVowel = isVowel;
        }

        // Subtract silent 'e' at the end
        if (word.Length > 2 && word.EndsWith("e") && !word.EndsWith("le"))
            count = Math.Max(1, count - 1);

        // After the silent-e step "separate" scores 3 rather than 4, while "table" keeps 2 because
        // of the "le" exclusion; a word with no vowels such as "psst" still returns 1.
        return Math.Max(1, count);
    }

    [GeneratedRegex(@"\b[A-Za-z]{4,}\b")]
    private static partial Regex WordPattern();
}
