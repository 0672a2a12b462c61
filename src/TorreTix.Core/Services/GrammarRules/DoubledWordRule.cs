/*
 * Reports a word repeated straight after whitespace, such as "the the", as an Error, and passes
 * the repeated word as the suggested replacement.
 */
using System.Text.RegularExpressions;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services.GrammarRules;

public partial class DoubledWordRule : IGrammarRule
{
    public IEnumerable<GrammarIssue> Check(string text)
    {
        foreach (Match match in DoubledWordPattern().Matches(text))
        {
            var word = match.Groups[1].Value;
            yield return new GrammarIssue(
                match.Index,
                match.Length,
                $"Repeated word: \"{word}\"",
                word,
                GrammarRuleId.DoubledWord,
                GrammarSeverity.Error);
        }
    }

    /// <summary>
    /// The backreference ignores case and must end on a word boundary, so "The the" matches but
    /// "the theory" does not.
    /// </summary>
    [GeneratedRegex(@"\b(\w+)\s+\1\b", RegexOptions.IgnoreCase)]
    private static partial Regex DoubledWordPattern();
}
