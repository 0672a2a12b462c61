using System.Text.RegularExpressions;
using TorreTix.Core.Interfaces;

namespace TorreTix.Core.Services;

/// <summary>
/// Resolves a text snippet against a <see cref="ISnippetSource"/> and expands its body
/// by substituting <c>{{placeholder}}</c> tokens.
/// </summary>
public sealed class SnippetExpansionService
{
    /// <summary>
    /// Marker character embedded in an expansion body when it contains the
    /// <c>{{cursor}}</c> placeholder. The rich-text editor replaces this sentinel
    /// with the final caret position once the body has been inserted, then strips
    /// it from the document. Using a NUL control character keeps it impossible to
    /// collide with real content while remaining opaque to regex replacement.
    /// </summary>
    public const string CursorMarker = "\u0000__SNIPPET_CURSOR__\u0000";

    /// <summary>
    /// Placeholder syntax: <c>{{Name}}</c> or <c>{{Name:format}}</c>, where <c>Name</c>
    /// is a case-insensitive identifier and the optional <c>format</c> is forwarded to
    /// <see cref="DateTime.ToString(string)"/> verbatim.
    /// </summary>
    private static readonly Regex PlaceholderRegex =
        new(@"\{\{(?<name>[a-zA-Z]+)(?::(?<format>[^}]+))?\}\}", RegexOptions.Compiled);

    /// <summary>
    /// Looks up the snippet for <paramref name="trigger"/> and returns its body with
    /// placeholders expanded, or <c>null</c> when no snippet matches.
    /// </summary>
    public async Task<string?> TryExpandAsync(string trigger, ISnippetSource snippetSource)
    {
        // An empty trigger returns null before the source is checked, so a null source is only
        // rejected for a non-empty trigger.
        if (string.IsNullOrEmpty(trigger))
        {
            return null;
        }

        if (snippetSource is null)
        {
            throw new ArgumentNullException(nameof(snippetSource));
        }

        var snippet = await snippetSource.LookupAsync(trigger);
        if (snippet is null)
        {
            return null;
        }

        // Local time is read once, so every placeholder in one body expands against the same
        // instant.
        return Resolve(snippet.Body, DateTime.Now);
    }

    /// <summary>
    /// Expands <c>{{now}}</c>, <c>{{today}}</c>, <c>{{date}}</c>, <c>{{time}}</c>,
    /// <c>{{year}}</c>, and <c>{{cursor}}</c> against <paramref name="now"/>.
    /// Unrecognized placeholder names are left untouched.
    /// </summary>
    public static string Resolve(string? body, DateTime now) =>
        body is null or "" ? body ?? string.Empty
                           : PlaceholderRegex.Replace(body, match =>
        {
            // Lower-cased so {{NOW}}, {{Now}} and {{now}} all hit the same case; the regex admits
            // letters only.
            var name = match.Groups["name"].Value.ToLowerInvariant();
            // A missing format group yields null, which selects the per-name default format below.
            var format = match.Groups["format"].Success ? match.Groups["format"].Value : null;

            try
            {
                // Unknown names return match.Value, so the original token stays in the output
                // verbatim.
                return name switch
                {
                    "now" => now.ToString(format ?? "yyyy-MM-dd HH:mm"),
                    "today" or "date" => now.ToString(format ?? "yyyy-MM-dd"),
                    "time" => now.ToString(format ?? "HH:mm"),
                    "year" => now.ToString(format ?? "yyyy"),
                    "cursor" => CursorMarker,
                    _ => match.Value,
                };
            }
            catch (FormatException)
            {
                // A format string that DateTime.ToString rejects leaves the token as typed rather
                // than failing the whole expansion.
                return match.Value;
            }
        });
}
