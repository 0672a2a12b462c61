/*
 * Finds double-bracket wiki links in text, in order of appearance, with trimmed target and shown
 * text.
 */
using System.Text.RegularExpressions;

namespace TorreTix.Core.Services;

/// <summary>A [[target]] or [[target|alias]] link; StartOffset is the offset of "[[".</summary>
public sealed record WikiLink(string Target, string DisplayText, int StartOffset);

public static partial class WikiLinkParser
{
    /// <summary>
    /// Target excludes brackets, pipes and line breaks; an optional alias follows one pipe, without
    /// brackets or line breaks.
    /// </summary>
    [GeneratedRegex(@"\[\[([^\[\]|\r\n]+)(?:\|([^\[\]\r\n]*))?\]\]")]
    private static partial Regex WikiLinkRegex();

    public static IReadOnlyList<WikiLink> Parse(string text)
    {
        var links = new List<WikiLink>();
        foreach (Match match in WikiLinkRegex().Matches(text ?? string.Empty))
        {
            var target = match.Groups[1].Value.Trim();
            if (target.Length == 0) continue;
            // A blank alias falls back to the target, so [[Page| ]] shows Page.
            var alias = match.Groups[2].Success ? match.Groups[2].Value.Trim() : string.Empty;
            links.Add(new WikiLink(target, alias.Length > 0 ? alias : target, match.Index));
        }
        return links;
    }
}
