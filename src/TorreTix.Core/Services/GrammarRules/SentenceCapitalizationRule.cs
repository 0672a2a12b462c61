/*
 * Flags lowercase words that begin the text or follow sentence-ending punctuation, yielding an
 * error-level issue per word with a capitalized suggestion. Issues are produced lazily, the
 * first-word check before punctuation-based ones.
 */
using System.Text.RegularExpressions;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services.GrammarRules;

public partial class SentenceCapitalizationRule : IGrammarRule
{
    public IEnumerable<GrammarIssue> Check(string text)
    {
        // Empty or whitespace-only text yields nothing.
        if (string.IsNullOrWhiteSpace(text)) yield break;

        var firstWordMatch = FirstWordPattern().Match(text);
        if (firstWordMatch.Success)
        {
            var firstWord = firstWordMatch.Groups[1].Value;
            if (char.IsLower(firstWord[0]))
            {
                // Offsets come from the capture group, skipping leading whitespace: "  hello"
                // gives index 2, length 5, suggestion "Hello".
                yield return new GrammarIssue(
                    firstWordMatch.Groups[1].Index,
                    firstWord.Length,
                    "Sentence should start with a capital letter",
                    char.ToUpper(firstWord[0]) + firstWord[1..],
                    GrammarRuleId.SentenceCapitalization, GrammarSeverity.Error);
            }
        }

        // Each match covers one punctuation mark, its whitespace and one word.
        foreach (Match match in AfterPunctuationPattern().Matches(text))
        {
            var word = match.Groups[1].Value;
            if (char.IsLower(word[0]))
            {
                yield return new GrammarIssue(
                    match.Groups[1].Index,
                    word.Length,
                    "Sentence should start with a capital letter",
                    char.ToUpper(word[0]) + word[1..],
                    GrammarRuleId.SentenceCapitalization, GrammarSeverity.Error);
            }
        }
    }

    /// <summary>
    /// Text starting with a digit or symbol has no first-word match.
    /// </summary>
    [GeneratedRegex(@"^\s*([a-zA-Z]\w*)")]
    private static partial Regex FirstWordPattern();

    /// <summary>
    /// At least one whitespace is required, so "3.5" or "a.b" is ignored.
    /// </summary>
    [GeneratedRegex(@"[.!?]\s+([a-zA-Z]\w*)")]
    private static partial Regex AfterPunctuationPattern();
}
