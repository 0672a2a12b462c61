/*
 * Marks each occurrence of a listed commonly confused word as an Error carrying a "Did you mean"
 * hint, wherever it appears and without looking at the surrounding words.
 */
using System.Text.RegularExpressions;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services.GrammarRules;

public partial class HomophoneRule : IGrammarRule
{
    /// <summary>
    /// Keys are matched case-insensitively; each value becomes the issue message, and no
    /// replacement text is offered.
    /// </summary>
    private static readonly Dictionary<string, string> CommonConfusables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["your"] = "Did you mean \"you're\" (you are)?",
        ["you're"] = "Did you mean \"your\" (possessive)?",
        ["their"] = "Did you mean \"there\" or \"they're\"?",
        ["there"] = "Did you mean \"their\" (possessive) or \"they're\"?",
        ["they're"] = "Did you mean \"their\" (possessive) or \"there\"?",
        ["its"] = "Did you mean \"it's\" (it is)?",
        ["it's"] = "Did you mean \"its\" (possessive)?",
        ["then"] = "Did you mean \"than\" (comparison)?",
        ["than"] = "Did you mean \"then\" (sequence)?",
        ["affect"] = "Did you mean \"effect\" (noun/result)?",
        ["effect"] = "Did you mean \"affect\" (verb/influence)?"
    };

    public IEnumerable<GrammarIssue> Check(string text)
    {
        // Simple approach: look for known confusable words
        foreach (Match match in WordBoundary().Matches(text))
        {
            var word = match.Value;
            if (CommonConfusables.TryGetValue(word, out var suggestion))
            {
                yield return new GrammarIssue(
                    match.Index,
                    match.Length,
                    suggestion,
                    null,
                    GrammarRuleId.Homophone,
                    GrammarSeverity.Error);
            }
        }
    }

    /// <summary>
    /// The optional apostrophe part keeps contractions such as "you're" and "it's" as one token so
    /// they can match their keys; with a typographic apostrophe the word splits into two tokens
    /// instead.
    /// </summary>
    [GeneratedRegex(@"\b\w+(?:'\w+)?\b")]
    private static partial Regex WordBoundary();
}
