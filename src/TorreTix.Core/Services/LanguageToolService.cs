/*
 * Sends text to the LanguageTool check endpoint and converts its matches into GrammarIssue
 * records. CheckAsync truncates input to 20,000 UTF-8 bytes, charges that count against a
 * one-minute sliding window of 75,000 bytes, and only then posts the form request. Every failure
 * path returns an empty list. HTTP errors also clear IsAvailable, which a later successful parse
 * sets back to true.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
/// LanguageTool API client with an availability flag and a per-minute rate limit.
/// </summary>
public class LanguageToolService : ILanguageToolService
{
    /// <summary>
    /// Shared by all instances and used only when no IHttpClientFactory was supplied; its 15-second
    /// timeout surfaces as a TaskCanceledException, which CheckAsync handles like cancellation.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };

    private const string ApiUrl = "https://api.languagetool.org/v2/check";
    private const int MaxUtf8Bytes = 20_000;
    private const int RateLimitBytesPerMinute = 75_000;
    private const int TimeoutSeconds = 15;

    private readonly object _rateLock = new();
    /// <summary>
    /// Holds one entry per accepted request, oldest first, guarded by _rateLock; the window belongs
    /// to each instance.
    /// </summary>
    private readonly Queue<(DateTime Time, int Bytes)> _rateLimitWindow = new();
    private readonly IHttpClientFactory? _httpClientFactory;

    public LanguageToolService(IHttpClientFactory? httpClientFactory = null)
    {
        _httpClientFactory = httpClientFactory;
    }

    public bool IsAvailable { get; private set; } = true;

    public async Task<IReadOnlyList<GrammarIssue>> CheckAsync(string text, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<GrammarIssue>();

        // Truncation happens before the rate check so the bytes charged equal the bytes sent; they
        // stay charged even if the request later fails.
        text = TruncateToUtf8Limit(text, MaxUtf8Bytes);
        var byteCount = Encoding.UTF8.GetByteCount(text);
        if (!TryConsumeRateLimit(byteCount))
            return Array.Empty<GrammarIssue>();

        try
        {
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["text"] = text,
                ["language"] = "auto"
            });

            // A factory client named "default" takes precedence over the shared one; a non-success
            // status throws HttpRequestException, caught below.
            var response = await (_httpClientFactory?.CreateClient("default") ?? Http).PostAsync(ApiUrl, content, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var parsed = JsonSerializer.Deserialize<LtResponse>(json, JsonOptions);

            if (parsed?.Matches == null)
                return Array.Empty<GrammarIssue>();

            IsAvailable = true;

            var issues = new List<GrammarIssue>(parsed.Matches.Count);
            foreach (var match in parsed.Matches)
            {
                // Only the first replacement becomes the suggestion, and every issue is tagged as
                // a LanguageTool error whatever rule produced it.
                string? suggestion = match.Replacements is { Count: > 0 }
                    ? match.Replacements[0].Value
                    : null;

                issues.Add(new GrammarIssue(
                    Offset: match.Offset,
                    Length: match.Length,
                    Message: match.Message ?? "Grammar issue",
                    Suggestion: suggestion,
                    Rule: GrammarRuleId.LanguageTool,
                    Severity: GrammarSeverity.Error));
            }

            return issues;
        }
        catch (OperationCanceledException)
        {
            return Array.Empty<GrammarIssue>();
        }
        catch (HttpRequestException)
        {
            IsAvailable = false;
            return Array.Empty<GrammarIssue>();
        }
        catch
        {
            // Any other failure, such as malformed JSON, yields nothing and leaves IsAvailable
            // unchanged.
            return Array.Empty<GrammarIssue>();
        }
    }

    public static string TruncateToUtf8Limit(string text, int maxBytes)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        if (Encoding.UTF8.GetByteCount(text) <= maxBytes)
            return text;

        // Binary search for the max char count that fits within maxBytes
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            // Rounding mid up keeps lo advancing when hi = lo + 1, so the loop ends with lo as the
            // longest prefix that fits. Example with max 5: "aé€" is 6 bytes; mid 2 ("aé", 3
            // bytes) fits, mid 3 does not, so "aé" is returned.
            int mid = lo + (hi - lo + 1) / 2;
            if (Encoding.UTF8.GetByteCount(text.AsSpan(0, mid)) <= maxBytes)
                lo = mid;
            else
                hi = mid - 1;
        }

        // Don't split a surrogate pair
        if (lo > 0 && char.IsHighSurrogate(text[lo - 1]))
            lo--;

        return text[..lo];
    }

    /// <summary>
    /// Evicts entries older than one minute, then refuses without recording if the new bytes would
    /// push the total past 75,000. A call sends at most 20,000 bytes, so a fourth full-size call
    /// within a minute is refused (80,000 &gt; 75,000).
    /// </summary>
    private bool TryConsumeRateLimit(int bytes)
    {
        lock (_rateLock)
        {
            var now = DateTime.UtcNow;
            var cutoff = now.AddMinutes(-1);
            while (_rateLimitWindow.Count > 0 && _rateLimitWindow.Peek().Time < cutoff)
                _rateLimitWindow.Dequeue();

            var used = _rateLimitWindow.Sum(e => e.Bytes);
            if (used + bytes > RateLimitBytesPerMinute)
                return false;

            _rateLimitWindow.Enqueue((now, bytes));
            return true;
        }
    }

    private sealed class LtResponse
    {
        public List<LtMatch>? Matches { get; set; }
    }

    private sealed class LtMatch
    {
        public string? Message { get; set; }
        public int Offset { get; set; }
        public int Length { get; set; }
        public List<LtReplacement>? Replacements { get; set; }
    }

    private sealed class LtReplacement
    {
        public string? Value { get; set; }
    }

    /// <summary>
    /// Case-insensitive binding lets JSON names such as "matches" or "offset" fill these PascalCase
    /// properties; JSON fields with no matching property are ignored.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
}
