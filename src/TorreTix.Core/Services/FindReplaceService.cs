/*
 * Finds and replaces text for an editor, in either literal or regular-expression mode. Every
 * operation builds a fresh Regex from the options through BuildPattern and BuildRegex, with a
 * two-second match timeout. Each public method catches invalid patterns and timeouts and reports
 * them as no result: an empty list, null, or the unchanged text. FindNext, FindPrevious and
 * ReplaceNext wrap around to the other end of the text when nothing lies beyond the offset.
 */
using System.Text.RegularExpressions;

namespace TorreTix.Core.Services;

internal static class FindReplaceTimeouts
{
    /// <summary>
    /// This limit is applied to every Regex built here. A match that runs longer throws
    /// RegexMatchTimeoutException, which the public methods catch.
    /// </summary>
    public static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(2);
}

public class FindReplaceOptions
{
    public string SearchText { get; set; } = string.Empty;
    public string ReplaceText { get; set; } = string.Empty;
    public bool MatchCase { get; set; }
    public bool WholeWord { get; set; }
    public bool UseRegex { get; set; }
}

public class FindMatch
{
    public int StartOffset { get; init; }
    public int Length { get; init; }
    public string Value { get; init; } = string.Empty;
}

/// <summary>
/// NextOffset points just past the inserted replacement text.
/// </summary>
public record FindReplaceResult(string Text, int NextOffset);

public class FindReplaceService
{
    public IReadOnlyList<FindMatch> FindAll(string text, FindReplaceOptions options)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(options.SearchText))
            return Array.Empty<FindMatch>();

        try
        {
            var regex = BuildRegex(options);
            // Reading Count below runs the whole search, so a timeout surfaces inside this try.
            var matches = regex.Matches(text);
            var results = new List<FindMatch>(matches.Count);
            foreach (Match match in matches)
            {
                results.Add(new FindMatch
                {
                    StartOffset = match.Index,
                    Length = match.Length,
                    Value = match.Value
                });
            }
            return results;
        }
        catch (RegexParseException)
        {
            return Array.Empty<FindMatch>();
        }
        catch (RegexMatchTimeoutException)
        {
            return Array.Empty<FindMatch>();
        }
    }

    public FindMatch? FindNext(string text, FindReplaceOptions options, int startOffset)
    {
        var matches = FindAll(text, options);
        // Returns the first match at or after the offset, or else the first match overall. With
        // matches at 3, 10 and 20, offset 12 gives 20 and offset 25 wraps to 3.
        return matches.FirstOrDefault(m => m.StartOffset >= startOffset) ?? matches.FirstOrDefault();
    }

    public FindMatch? FindPrevious(string text, FindReplaceOptions options, int startOffset)
    {
        var matches = FindAll(text, options);
        // Returns the last match strictly before the offset, or else the last match overall. With
        // matches at 3, 10 and 20, offset 10 gives 3 and offset 3 wraps to 20.
        return matches.LastOrDefault(m => m.StartOffset < startOffset) ?? matches.LastOrDefault();
    }

    public string ReplaceAll(string text, FindReplaceOptions options)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(options.SearchText))
            return text;

        try
        {
            var regex = BuildRegex(options);
            var replacement = BuildReplacement(options);
            return regex.Replace(text, replacement);
        }
        catch (RegexParseException)
        {
            return text;
        }
        catch (RegexMatchTimeoutException)
        {
            return text;
        }
    }

    public FindReplaceResult? ReplaceNext(string text, FindReplaceOptions options, int startOffset)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(options.SearchText))
            return null;

        try
        {
            var regex = BuildRegex(options);
            // The offset is clamped into the text. When nothing matches from there, the search
            // restarts at position 0.
            var match = regex.Match(text, Math.Clamp(startOffset, 0, text.Length));
            if (!match.Success)
                match = regex.Match(text);
            if (!match.Success)
                return null;

            // Result expands group references such as $1 in regex mode. Replacing "cat" with "dog"
            // in "cat cat" from offset 1 gives "cat dog" and NextOffset 7, so the next call starts
            // after the inserted text.
            var replacement = match.Result(BuildReplacement(options));
            var newText = text[..match.Index] + replacement + text[(match.Index + match.Length)..];
            return new FindReplaceResult(newText, match.Index + replacement.Length);
        }
        catch (RegexParseException)
        {
            return null;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }

    private static Regex BuildRegex(FindReplaceOptions options)
    {
        // Multiline makes ^ and $ match at each line break in regex mode.
        var regexOptions = RegexOptions.Multiline;
        if (!options.MatchCase)
            regexOptions |= RegexOptions.IgnoreCase;

        return new Regex(BuildPattern(options), regexOptions, FindReplaceTimeouts.MatchTimeout);
    }

    private static string BuildReplacement(FindReplaceOptions options)
    {
        var replacement = options.ReplaceText ?? string.Empty;
        // Literal mode doubles each "$", so "$5" is inserted as typed instead of being read as a
        // group reference.
        return options.UseRegex ? replacement : replacement.Replace("$", "$$");
    }

    private static string BuildPattern(FindReplaceOptions options)
    {
        var pattern = options.UseRegex ? options.SearchText : Regex.Escape(options.SearchText);
        // Whole-word wrapping applies only in literal mode; a regex search must supply its own \b.
        if (options.WholeWord && !options.UseRegex)
            pattern = $@"\b{pattern}\b";
        return pattern;
    }
}
