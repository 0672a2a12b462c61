/*
 * Rewrites spintax text so that every group whose options all carry a percentage prefix sums to
 * exactly 100, and reports how many groups it changed. Normalize walks the text and finds each
 * brace's match with FindMatchingBrace. It normalizes the group's contents recursively first, then
 * hands the rebuilt group to TryNormalizeGroup. That method splits the group with
 * SplitTopLevelPipes and rescales the weights. Everything else, including unmatched braces, is
 * copied through unchanged.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace TorreTix.Spintax.Validation;

public static class WeightNormalizer
{
    public record NormalizationResult(string Text, int GroupsNormalized);

    public static NormalizationResult Normalize(string spintaxText)
    {
        if (string.IsNullOrEmpty(spintaxText))
        {
            // Null input comes back as an empty string.
            return new NormalizationResult(spintaxText ?? string.Empty, 0);
        }

        var sb = new StringBuilder(spintaxText.Length);
        var i = 0;
        var groupsNormalized = 0;

        while (i < spintaxText.Length)
        {
            // A brace preceded by a backslash is copied as ordinary text.
            if (spintaxText[i] == '{' && (i == 0 || spintaxText[i - 1] != '\\'))
            {
                var close = FindMatchingBrace(spintaxText, i);
                if (close < 0)
                {
                    // Unclosed brace: treat as literal and keep scanning.
                    sb.Append(spintaxText[i]);
                    i++;
                    continue;
                }

                // Groups nested inside are normalized first, whether or not this one is weighted.
                var inner = Normalize(spintaxText.Substring(i + 1, close - i - 1));
                groupsNormalized += inner.GroupsNormalized;
                var group = "{" + inner.Text + "}";
                var normalized = TryNormalizeGroup(group, out var didNormalize);
                if (didNormalize)
                {
                    groupsNormalized++;
                }

                sb.Append(normalized);
                i = close + 1;
                continue;
            }

            sb.Append(spintaxText[i]);
            i++;
        }

        return new NormalizationResult(sb.ToString(), groupsNormalized);
    }

    /// <summary>
    /// Returns the group unchanged, with didNormalize false, unless all of these hold: it has two
    /// or more options, it is not a conditional, every option starts with digits and %, and the sum
    /// is positive and not 100.
    /// </summary>
    internal static string TryNormalizeGroup(string groupText, out bool didNormalize)
    {
        didNormalize = false;

        if (groupText.Length < 2 || groupText[0] != '{' || groupText[^1] != '}')
        {
            return groupText;
        }

        var inner = groupText.Substring(1, groupText.Length - 2);
        if (inner.StartsWith("if:", StringComparison.OrdinalIgnoreCase))
        {
            return groupText;
        }

        var options = SplitTopLevelPipes(inner);
        if (options.Count < 2)
        {
            return groupText;
        }

        // Singleline lets an option body span newlines; the body keeps any nested groups verbatim.
        var percentPattern = new Regex(@"^(\d+)%(.*)$", RegexOptions.Singleline);
        var percents = new int[options.Count];
        var bodies = new string[options.Count];

        for (var i = 0; i < options.Count; i++)
        {
            var match = percentPattern.Match(options[i]);
            if (!match.Success)
            {
                return groupText;
            }

            if (!int.TryParse(match.Groups[1].Value, out percents[i]))
            {
                return groupText;
            }

            bodies[i] = match.Groups[2].Value;
        }

        var total = percents.Sum();
        if (total == 100)
        {
            return groupText;
        }

        if (total <= 0)
        {
            return groupText;
        }

        // Scales to 100, rounding midpoints away from zero. {20%a|30%b} has total 50 and becomes
        // 40 and 60, and {1%a|1%b} becomes 50 and 50.
        var scaled = new int[percents.Length];
        for (var i = 0; i < percents.Length; i++)
        {
            scaled[i] = (int)Math.Round(percents[i] * 100.0 / total, MidpointRounding.AwayFromZero);
        }

        // No option may drop to 0%: in {1000%a|1%b} the scaled values are 100 and 0, and the
        // second is raised to 1.
        for (var i = 0; i < scaled.Length; i++)
        {
            if (scaled[i] < 1)
            {
                scaled[i] = 1;
            }
        }

        // Rounding and the minimum can leave the sum off by a little either way. In the example
        // above it is 101, so the largest option (the first one on ties) absorbs the difference
        // and becomes 99, giving {99%a|1%b}. Likewise {1%a|1%b|1%c} gives 33 each, and the first
        // becomes 34.
        var deficit = 100 - scaled.Sum();
        if (deficit != 0)
        {
            // Apply the residual deficit (or surplus) to the largest option.
            var maxIndex = 0;
            for (var i = 1; i < scaled.Length; i++)
            {
                if (scaled[i] > scaled[maxIndex])
                {
                    maxIndex = i;
                }
            }

            scaled[maxIndex] += deficit;
            if (scaled[maxIndex] < 1)
            {
                scaled[maxIndex] = 1;
            }
        }

        var sb = new StringBuilder();
        sb.Append('{');
        for (var i = 0; i < scaled.Length; i++)
        {
            if (i > 0)
            {
                sb.Append('|');
            }

            sb.Append(scaled[i]).Append('%').Append(bodies[i]);
        }

        sb.Append('}');

        didNormalize = true;
        return sb.ToString();
    }

    /// <summary>
    /// Returns the index of the brace that closes the one at start, or -1 if none does; a backslash
    /// skips the following character, so escaped braces are not counted.
    /// </summary>
    internal static int FindMatchingBrace(string text, int start)
    {
        if (start >= text.Length || text[start] != '{')
        {
            return -1;
        }

        var depth = 0;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\\' && i + 1 < text.Length)
            {
                i++;
                continue;
            }

            if (c == '{')
            {
                depth++;
            }
            else if (c == '}')
            {
                depth--;
                if (depth == 0)
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Splits on pipes at brace depth zero only and keeps escape pairs intact: 10%a|{x|y}|5%b gives
    /// 10%a, {x|y} and 5%b. The result always has at least one entry, which is an empty string for
    /// empty text.
    /// </summary>
    internal static List<string> SplitTopLevelPipes(string text)
    {
        var result = new List<string>();
        var sb = new StringBuilder();
        var depth = 0;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\\' && i + 1 < text.Length)
            {
                sb.Append(c);
                sb.Append(text[i + 1]);
                i++;
                continue;
            }

            if (c == '{')
            {
                depth++;
                sb.Append(c);
            }
            else if (c == '}')
            {
                depth--;
                sb.Append(c);
            }
            else if (c == '|' && depth == 0)
            {
                result.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }

        result.Add(sb.ToString());
        return result;
    }
}
