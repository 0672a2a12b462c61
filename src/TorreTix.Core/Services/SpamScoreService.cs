/*
 * Scores an email draft's subject and HTML body for spam-like traits using only string and regex
 * checks. Score strips tags to get body text, counts its words once, then runs ten checks in a
 * fixed order, and each check appends at most one SpamFinding to a shared list, so the findings
 * keep that order. S004–S007 and S010 inspect the raw HTML, while the word count, exclamation and
 * keyword checks use the stripped text. The score is 100 minus the summed penalties, clamped to
 * 0–100; the penalties can add up to 130, so the lower clamp is reachable. The service holds no
 * per-call state, only static word lists and compiled regexes.
 */
using System.Text.RegularExpressions;

namespace TorreTix.Core.Services;

/// <summary>
/// Heuristic spam scoring for email drafts. Pure regex/string logic — no AI calls,
/// no network — so the result is deterministic and instant.
///
/// Score starts at 100. Each check that fires applies a penalty; the result is
/// clamped to [0, 100]. Higher = safer.
/// </summary>
public sealed class SpamScoreService
{
    // Classic spam triggers. Matching is case-insensitive substring search on lower-cased text.
    private static readonly string[] SpamKeywords = new[]
    {
        "free", "buy now", "click here", "act now", "limited time", "guaranteed",
        "100% free", "$$$", "make money fast", "no risk", "winner", "congratulations",
        "viagra", "cialis", "casino", "lottery", "weight loss", "credit card",
        "earn extra cash", "double your"
    };

    // Common spam-preferred TLDs.
    private static readonly string[] SuspiciousTlds = new[]
    {
        ".click", ".work", ".zip", ".review", ".country"
    };

    /// <summary>
    /// The \b stops longer tag names such as "&lt;image" from counting as images.
    /// </summary>
    private static readonly Regex ImgTagRegex = new(@"<img\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures the quoted href value, in single or double quotes, of anchors where href may appear
    /// anywhere in the tag; unquoted hrefs are not matched. The match count feeds link density, and
    /// group 1 feeds the TLD check.
    /// </summary>
    private static readonly Regex AnchorTagRegex = new(@"<a\s+[^>]*href\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches any tag, comments included; StripHtml replaces each match with a space.
    /// </summary>
    private static readonly Regex HtmlTagStripRegex = new(@"<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);

    public SpamScoreResult Score(string subject, string htmlBody)
    {
        subject ??= string.Empty;
        htmlBody ??= string.Empty;

        var findings = new List<SpamFinding>();
        var text = StripHtml(htmlBody);
        // The keyword search runs over the subject and body together, and the space keeps the
        // subject's last word from merging into the body's first.
        var combined = (subject + " " + text).Trim();
        // The word count covers body text only; the subject is excluded.
        var wordCount = CountWords(text);

        // S001 — ALL CAPS subject.
        CheckAllCapsSubject(subject, findings);

        // S002 — Multiple exclamation marks.
        CheckExclamationMarks(subject, text, findings);

        // S003 — Spam-keyword density.
        CheckSpamKeywords(combined, findings);

        // S004 — Image-to-text ratio.
        CheckImageToTextRatio(htmlBody, wordCount, findings);

        // S005 — Link density.
        CheckLinkDensity(htmlBody, wordCount, findings);

        // S006 — No unsubscribe link.
        CheckUnsubscribe(htmlBody, findings);

        // S007 — Suspicious TLDs.
        CheckSuspiciousTlds(htmlBody, findings);

        // S008 — Subject length out of range.
        CheckSubjectLength(subject, findings);

        // S009 — Body too short.
        CheckShortBody(wordCount, findings);

        // S010 — HTML-only optimization hint (info-only, no penalty).
        CheckPlainTextAlternative(htmlBody, findings);

        var totalPenalty = findings.Sum(f => f.Penalty);
        // For example, penalties of 20 + 15 + 10 = 45 give a score of 55.
        var score = Math.Clamp(100 - totalPenalty, 0, 100);
        return new SpamScoreResult(score, findings);
    }

    private static void CheckAllCapsSubject(string subject, List<SpamFinding> findings)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            return;
        }

        // Only flag when the subject looks like a sentence — short subjects like
        // "OK" or "FYI" shouldn't trip the rule.
        var words = subject.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length < 3)
        {
            return;
        }

        var letters = subject.Where(char.IsLetter).ToArray();
        if (letters.Length == 0)
        {
            return;
        }

        // Non-letters are ignored; "BIG SALE TODAY now" has 15 letters, 12 of them uppercase, so
        // its ratio of 0.8 is flagged.
        var upperRatio = letters.Count(char.IsUpper) / (double)letters.Length;
        if (upperRatio >= 0.75)
        {
            findings.Add(new SpamFinding(
                Code: "S001",
                Title: "All-caps subject line",
                Detail: $"Subject is {upperRatio:P0} uppercase across {words.Length} words.",
                Penalty: 20,
                Severity: FindingSeverity.Error));
        }
    }

    private static void CheckExclamationMarks(string subject, string body, List<SpamFinding> findings)
    {
        var subjectBangs = subject.Count(c => c == '!');
        var bodyBangs = body.Count(c => c == '!');
        var total = subjectBangs + bodyBangs;
        if (total <= 1)
        {
            return;
        }

        // Two marks cost 5, three cost 10, and four or more reach the cap of 15. Marks inside tags
        // are not counted because the body was stripped first.
        var penalty = Math.Min((total - 1) * 5, 15);
        findings.Add(new SpamFinding(
            Code: "S002",
            Title: "Excessive exclamation marks",
            Detail: $"Found {total} exclamation marks in subject + body.",
            Penalty: penalty,
            Severity: FindingSeverity.Warning));
    }

    private static void CheckSpamKeywords(string combinedText, List<SpamFinding> findings)
    {
        var lowered = combinedText.ToLowerInvariant();
        var matched = new List<string>();
        foreach (var keyword in SpamKeywords)
        {
            // This is a plain substring test, so "free" also fires inside "freedom", and "100%
            // free" counts as a second match alongside "free".
            if (lowered.Contains(keyword.ToLowerInvariant()))
            {
                matched.Add(keyword);
            }
        }

        if (matched.Count == 0)
        {
            return;
        }

        // One or two matches cost 5, three or four cost 15, and five or more cost 25; three or
        // more also raise the severity to Error, and the detail lists at most eight.
        var penalty = matched.Count switch
        {
            >= 5 => 25,
            >= 3 => 15,
            _ => 5,
        };

        findings.Add(new SpamFinding(
            Code: "S003",
            Title: "Spam keywords detected",
            Detail: $"Matched {matched.Count} keyword(s): {string.Join(", ", matched.Take(8))}",
            Penalty: penalty,
            Severity: matched.Count >= 3 ? FindingSeverity.Error : FindingSeverity.Warning));
    }

    private static void CheckImageToTextRatio(string html, int wordCount, List<SpamFinding> findings)
    {
        var imgCount = ImgTagRegex.Matches(html).Count;
        // Both conditions must hold: 4 images with 99 words is flagged, but 4 images with 100
        // words is not.
        if (imgCount > 3 && wordCount < 100)
        {
            findings.Add(new SpamFinding(
                Code: "S004",
                Title: "Image-heavy with little text",
                Detail: $"{imgCount} <img> tags but only {wordCount} words of body text.",
                Penalty: 15,
                Severity: FindingSeverity.Warning));
        }
    }

    private static void CheckLinkDensity(string html, int wordCount, List<SpamFinding> findings)
    {
        var linkCount = AnchorTagRegex.Matches(html).Count;
        // Flag more than 10 links, or more than one link per 100 words.
        var ratioBad = wordCount > 0 && linkCount * 100.0 / wordCount > 1;
        if (linkCount > 10 || ratioBad)
        {
            var detail = wordCount > 0
                ? $"{linkCount} link(s) for {wordCount} words ({(linkCount * 100.0 / wordCount):F1} per 100 words)."
                : $"{linkCount} link(s) detected.";
            findings.Add(new SpamFinding(
                Code: "S005",
                Title: "High link density",
                Detail: detail,
                Penalty: 10,
                Severity: FindingSeverity.Warning));
        }
    }

    private static void CheckUnsubscribe(string html, List<SpamFinding> findings)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return;
        }

        // Searched in the raw HTML, so the word counts even when it appears only in a URL or
        // attribute; empty bodies return above rather than being flagged.
        var hasUnsubscribe = html.Contains("unsubscribe", StringComparison.OrdinalIgnoreCase);
        if (!hasUnsubscribe)
        {
            findings.Add(new SpamFinding(
                Code: "S006",
                Title: "Missing unsubscribe link",
                Detail: "No 'unsubscribe' text found anywhere in body. Required by CAN-SPAM and most ESPs.",
                Penalty: 15,
                Severity: FindingSeverity.Error));
        }
    }

    private static void CheckSuspiciousTlds(string html, List<SpamFinding> findings)
    {
        var hostsFlagged = new List<string>();
        foreach (Match match in AnchorTagRegex.Matches(html))
        {
            var url = match.Groups[1].Value.ToLowerInvariant();
            foreach (var tld in SuspiciousTlds)
            {
                if (HostHasTld(url, tld))
                {
                    // The TLD is added once per matching link, so three links to one TLD count
                    // three times and reach the cap, while the detail lists each TLD once.
                    hostsFlagged.Add(tld);
                }
            }
        }

        if (hostsFlagged.Count == 0)
        {
            return;
        }

        var penalty = Math.Min(hostsFlagged.Count * 5, 15);
        findings.Add(new SpamFinding(
            Code: "S007",
            Title: "Suspicious top-level domains",
            Detail: $"Found {hostsFlagged.Count} link(s) to flagged TLDs: {string.Join(", ", hostsFlagged.Distinct())}",
            Penalty: penalty,
            Severity: FindingSeverity.Warning));
    }

    private static void CheckSubjectLength(string subject, List<SpamFinding> findings)
    {
        var length = subject?.Length ?? 0;
        // The accepted range is 10–60 characters inclusive, and an empty subject has length 0, so
        // it is flagged.
        if (length < 10 || length > 60)
        {
            var detail = length < 10
                ? $"Subject is only {length} characters; aim for 30–60."
                : $"Subject is {length} characters; many clients truncate above ~60.";
            findings.Add(new SpamFinding(
                Code: "S008",
                Title: "Subject length out of range",
                Detail: detail,
                Penalty: 5,
                Severity: FindingSeverity.Warning));
        }
    }

    private static void CheckShortBody(int wordCount, List<SpamFinding> findings)
    {
        // An empty or tag-only body has zero words and always triggers this.
        if (wordCount < 50)
        {
            findings.Add(new SpamFinding(
                Code: "S009",
                Title: "Very short body",
                Detail: $"Only {wordCount} word(s) of body text. Short emails get flagged as low-effort.",
                Penalty: 10,
                Severity: FindingSeverity.Warning));
        }
    }

    private static void CheckPlainTextAlternative(string html, List<SpamFinding> findings)
    {
        // HTML bodies get an info-only note suggesting a plain-text alternative.
        if (html.Contains('<') && html.Contains('>'))
        {
            // Any body containing both angle brackets gets this note, so nearly every HTML draft
            // carries it; its zero penalty leaves the score unchanged.
            findings.Add(new SpamFinding(
                Code: "S010",
                Title: "No plain-text alternative",
                Detail: "Most senders only ship HTML. Adding a plain-text alternative improves deliverability with strict ESPs.",
                Penalty: 0,
                Severity: FindingSeverity.Info));
        }
    }

    private static string StripHtml(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return string.Empty;
        }

        // Tags become spaces rather than nothing, so "a<br>b" yields two words instead of "ab";
        // the whitespace pass then collapses runs to single spaces.
        var withoutTags = HtmlTagStripRegex.Replace(html, " ");
        return WhitespaceRegex.Replace(withoutTags, " ").Trim();
    }

    private static int CountWords(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        return text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    private static bool HostHasTld(string url, string tld)
    {
        try
        {
            // Absolute URLs are judged by their parsed host, so a flagged TLD that appears only in
            // the path or query does not count.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                // Fall back to a substring check when the URL is malformed
                // (e.g. protocol-relative, tracking pixel without scheme).
                var slashIndex = url.IndexOfAny(new[] { '/', '?', '#' });
                // For example, "promo.click?id=1" has no scheme, so the host is taken as
                // "promo.click" and matches ".click".
                var host = slashIndex < 0 ? url : url[..slashIndex];
                if (host.StartsWith("//"))
                {
                    host = host[2..];
                }
                return host.EndsWith(tld, StringComparison.OrdinalIgnoreCase);
            }

            return uri.Host.EndsWith(tld, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any exception while checking is treated as no match rather than failing the whole
            // score.
            return false;
        }
    }
}
