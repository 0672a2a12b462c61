/*
 * Flags words ending in "ly" as Info-level adverb hints, skipping a fixed list of common "ly"
 * words.
 */
using System.Text.RegularExpressions;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services.GrammarRules;

public partial class AdverbRule : IGrammarRule
{
    /// <summary>
    /// Compared case-insensitively, so "Only" and "ONLY" are skipped just like "only".
    /// </summary>
    private static readonly HashSet<string> Allowlist = new(StringComparer.OrdinalIgnoreCase)
    {
        "only", "early", "really", "fully", "likely", "ugly", "supply", "apply",
        "imply", "reply", "rely", "comply", "family", "friendly", "lovely",
        "lonely", "deadly", "daily", "weekly", "monthly", "yearly", "holy",
        "silly", "happily"
    };

    public IEnumerable<GrammarIssue> Check(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            yield break;

        // The pattern needs at least two ASCII letters before "ly", so "quickly" is reported while
        // "fly" never matches.
        foreach (Match match in AdverbPattern().Matches(text))
        {
            var word = match.Value;
            if (word.Length < 4 || Allowlist.Contains(word))
                continue;

            yield return new GrammarIssue(
                match.Index,
                match.Length,
                $"Adverb \"{word}\" — consider a stronger verb",
                null,
                GrammarRuleId.Adverb,
                GrammarSeverity.Info);
        }
    }

    [GeneratedRegex(@"\b[A-Za-z]{2,}ly\b")]
    private static partial Regex AdverbPattern();
}
