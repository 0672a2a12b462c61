/*
 * Splits the text into spans that each end at a run of sentence punctuation, counts the words in
 * each span, and reports any span of more than 30 words as an Info issue covering that whole span.
 * Text after the last punctuation is checked the same way.
 */
using System.Text.RegularExpressions;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services.GrammarRules;

public partial class LongSentenceRule : IGrammarRule
{
    private const int MaxWords = 30;

    public IEnumerable<GrammarIssue> Check(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            yield break;

        var sentences = SentenceEndPattern().Matches(text);
        var lastEnd = 0;

        foreach (Match sentenceMatch in sentences)
        {
            var sentenceEnd = sentenceMatch.Index + sentenceMatch.Length;
            // The span starts where the previous one ended, so it includes the whitespace before
            // the sentence and the closing punctuation; a run such as "?!" or "..." ends only one
            // span.
            var sentenceText = text[lastEnd..sentenceEnd];
            // Words are runs of word characters, so "don't" counts as two; with MaxWords at 30, a
            // 31-word sentence is reported.
            var wordCount = WordPattern().Matches(sentenceText).Count;

            if (wordCount > MaxWords)
            {
                yield return new GrammarIssue(
                    lastEnd,
                    sentenceEnd - lastEnd,
                    $"Long sentence ({wordCount} words) — consider breaking it up",
                    null,
                    GrammarRuleId.LongSentence,
                    GrammarSeverity.Info);
            }

            lastEnd = sentenceEnd;
        }

        // Handle trailing text without terminal punctuation
        if (lastEnd < text.Length)
        {
            var remainder = text[lastEnd..];
            var wordCount = WordPattern().Matches(remainder).Count;
            if (wordCount > MaxWords)
            {
                yield return new GrammarIssue(
                    lastEnd,
                    text.Length - lastEnd,
                    $"Long sentence ({wordCount} words) — consider breaking it up",
                    null,
                    GrammarRuleId.LongSentence,
                    GrammarSeverity.Info);
            }
        }
    }

    [GeneratedRegex(@"[.!?]+")]
    private static partial Regex SentenceEndPattern();

    [GeneratedRegex(@"\b\w+\b")]
    private static partial Regex WordPattern();
}
