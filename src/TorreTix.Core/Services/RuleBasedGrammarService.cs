/*
 * Runs seven fixed rule objects over the same text and merges their findings into one list ordered
 * by offset. Blank or null text returns an empty list without running any rule.
 */
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Core.Services.GrammarRules;

namespace TorreTix.Core.Services;

/// <summary>
/// Rule-based grammar checker. Runs built-in rules without any external
/// NLP model, API key, or network access.
/// </summary>
public class RuleBasedGrammarService : IGrammarService
{
    private readonly IGrammarRule[] _rules;

    public RuleBasedGrammarService()
    {
        _rules =
        [
            new DoubledWordRule(),
            new SentenceCapitalizationRule(),
            new HomophoneRule(),
            new PassiveVoiceRule(),
            new LongSentenceRule(),
            new AdverbRule(),
            new ComplexWordRule(),
        ];
    }

    /// <inheritdoc/>
    public IReadOnlyList<GrammarIssue> Check(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return [];

        var issues = new List<GrammarIssue>();
        foreach (var rule in _rules)
            issues.AddRange(rule.Check(text));

        // List.Sort is unstable, so issues that share an offset may come out in any order relative
        // to each other.
        issues.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        return issues;
    }
}
