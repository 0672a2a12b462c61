/*
 * Flags a form of "to be" followed by a word ending in "ed", "en" or "t" as possible passive
 * voice, at Info severity.
 */
using System.Text.RegularExpressions;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services.GrammarRules;

public partial class PassiveVoiceRule : IGrammarRule
{
    public IEnumerable<GrammarIssue> Check(string text)
    {
        foreach (Match match in PassivePattern().Matches(text))
        {
            yield return new GrammarIssue(
                match.Index,
                match.Length,
                "Possible passive voice — consider using active voice",
                null,
                GrammarRuleId.PassiveVoice,
                GrammarSeverity.Info);
        }
    }

    /// <summary>
    /// Matching ignores case, and the issue spans both words, e.g. "was finished" or "were sent".
    /// </summary>
    [GeneratedRegex(@"\b(was|were|been|being|is|are|am)\s+(\w+(?:ed|en|t))\b", RegexOptions.IgnoreCase)]
    private static partial Regex PassivePattern();
}
