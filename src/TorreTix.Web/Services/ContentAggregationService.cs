/*
 * Gathers headline lists from several public sources and maps each into ContentItem records. Every
 * fetch goes through GetStringAsync, which sends a GET with a fixed User-Agent on the "default"
 * named client and throws on a non-success status. Each public method catches that and other
 * failures, logs them and returns an empty list, unless the token has been cancelled, in which
 * case the exception propagates. The RSS sources share FromRssAsync, while Hacker News and Reddit
 * parse JSON through the Text and Number helpers, which yield null or 0 for missing or mistyped
 * properties.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using CodeHollow.FeedReader.Feeds;
using TorreTix.Core.Enums;
using TorreTix.Core.Logging;
using TorreTix.Core.Models;
using Reader = CodeHollow.FeedReader.FeedReader;

namespace TorreTix.Web.Services;

/// <summary>
/// Headlines for the News section's Discover tab: Google News, Google Trends (with Wikipedia's
/// "On this day"), Hacker News and Reddit. A source that fails gives an empty list.
/// </summary>
public class ContentAggregationService
{
    public const string GoogleNewsUrl = "https://news.google.com/rss?hl=en-US&gl=US&ceid=US:en";
    public const string GoogleTrendsUrl = "https://trends.google.com/trending/rss?geo=US";
    public const string HackerNewsApi = "https://hacker-news.firebaseio.com/v0/";
    public const string RedditHotUrl = "https://www.reddit.com/r/popular/hot.json?limit=25";
    /// <summary>
    /// Caps how many top story ids are used; each one costs a separate item request.
    /// </summary>
    private const int MaxHackerNewsItems = 20;

    private readonly IHttpClientFactory _httpFactory;
    private readonly WikipediaService _wikipedia;

    public ContentAggregationService(IHttpClientFactory httpFactory, WikipediaService wikipedia)
    {
        _httpFactory = httpFactory;
        _wikipedia = wikipedia;
    }

    public async Task<IReadOnlyList<ContentItem>> GetTrendingAsync(CancellationToken ct = default)
    {
        var trends = await FromRssAsync(GoogleTrendsUrl, "Google Trends", ContentSourceType.GoogleTrends, ct);
        var onThisDay = await _wikipedia.GetOnThisDayAsync(ct);
        // Trend items whose link is empty or starts with the trends feed's path (its URL before
        // the '?') get a web search link for their title instead, e.g. the title "Solar eclipse"
        // becomes a search for "Solar%20eclipse"; other links are kept. The Wikipedia items follow
        // all the trends.
        return [.. trends.Select(t => string.IsNullOrEmpty(t.Url) || t.Url.StartsWith(GoogleTrendsUrl.Split('?')[0])
            ? t with { Url = $"https://www.google.com/search?q={Uri.EscapeDataString(t.Title)}" }
            : t), .. onThisDay];
    }

    public Task<IReadOnlyList<ContentItem>> GetGoogleNewsHeadlinesAsync(CancellationToken ct = default)
        => FromRssAsync(GoogleNewsUrl, "Google News", ContentSourceType.GoogleNews, ct);

    public async Task<IReadOnlyList<ContentItem>> GetHackerNewsTopAsync(CancellationToken ct = default)
    {
        try
        {
            using var ids = JsonDocument.Parse(await GetStringAsync(HackerNewsApi + "topstories.json", ct));
            // Requests the first MaxHackerNewsItems ids concurrently; Task.WhenAll returns the
            // results in the ids' ranking order even though they complete out of order.
            var stories = await Task.WhenAll(ids.RootElement.EnumerateArray().Take(MaxHackerNewsItems)
                .Select(id => HackerNewsItemAsync(id.GetInt64(), ct)));
            // Items that failed or had no title come back null and are dropped here, so the list
            // can hold fewer than MaxHackerNewsItems entries.
            return stories.OfType<ContentItem>().ToList();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            FileLogger.LogError(ex, "ContentAggregationService.HackerNews");
            return [];
        }
    }

    private async Task<ContentItem?> HackerNewsItemAsync(long id, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(await GetStringAsync($"{HackerNewsApi}item/{id}.json", ct));
            var item = doc.RootElement;
            // An item without a string title is skipped; a missing score, descendants or time
            // reads as 0, giving "0 points · 0 comments" and a Unix-epoch date.
            if (Text(item, "title") is not { } title) return null;
            return new ContentItem(
                title,
                $"{Number(item, "score")} points · {Number(item, "descendants")} comments",
                Text(item, "url") ?? $"https://news.ycombinator.com/item?id={id}",
                "Hacker News",
                Text(item, "by"),
                DateTimeOffset.FromUnixTimeSeconds((long)Number(item, "time")).UtcDateTime,
                Source: ContentSourceType.HackerNews);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // A single failing item is only a warning and yields null, so the other stories still
            // load; the filter lets cancellation propagate.
            FileLogger.LogWarning($"Hacker News item {id}: {ex.Message}", "ContentAggregationService");
            return null;
        }
    }

    public async Task<IReadOnlyList<ContentItem>> GetRedditHotAsync(CancellationToken ct = default)
    {
        try
        {
            using var doc = JsonDocument.Parse(await GetStringAsync(RedditHotUrl, ct));
            // Expects data.children[].data; a missing data or children property throws and is
            // caught below, so the whole source gives an empty list. Titles are HTML-decoded, a
            // post without a url links to its permalink, and thumbnails are kept only when they
            // start with "http".
            return doc.RootElement.GetProperty("data").GetProperty("children").EnumerateArray()
                .Select(child => child.GetProperty("data"))
                .Where(post => Text(post, "title") is not null)
                .Select(post => new ContentItem(
                    WebUtility.HtmlDecode(Text(post, "title")!),
                    Text(post, "selftext"),
                    Text(post, "url") ?? $"https://www.reddit.com{Text(post, "permalink")}",
                    Text(post, "subreddit_name_prefixed") ?? "Reddit",
                    Text(post, "author"),
                    DateTimeOffset.FromUnixTimeSeconds((long)Number(post, "created_utc")).UtcDateTime,
                    Text(post, "thumbnail") is { } thumb && thumb.StartsWith("http") ? thumb : null,
                    ContentSourceType.Reddit))
                .ToList();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            FileLogger.LogError(ex, "ContentAggregationService.Reddit");
            return [];
        }
    }

    private async Task<IReadOnlyList<ContentItem>> FromRssAsync(string url, string sourceName,
        ContentSourceType source, CancellationToken ct)
    {
        try
        {
            var feed = Reader.ReadFromString(await GetStringAsync(url, ct));
            // The source name prefers the RSS 2.0 item's own source element and falls back to
            // sourceName; null titles and links become empty strings, and descriptions lose their
            // markup.
            return feed.Items.Select(item => new ContentItem(
                    WebUtility.HtmlDecode(item.Title ?? string.Empty),
                    StripTags(item.Description),
                    item.Link ?? string.Empty,
                    (item.SpecificItem as Rss20FeedItem)?.Source?.Value ?? sourceName,
                    item.Author,
                    item.PublishingDate,
                    Source: source))
                .ToList();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            FileLogger.LogError(ex, $"ContentAggregationService.{sourceName}");
            return [];
        }
    }

    private async Task<string> GetStringAsync(string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("TorreTix/1.0");
        using var response = await _httpFactory.CreateClient("default").SendAsync(request, ct);
        // Throws HttpRequestException on a non-2xx status, which each caller's catch turns into a
        // logged, empty result.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// Each tag becomes a space before entities are decoded, so encoded text such as
    /// "&amp;lt;b&amp;gt;" is not removed as a tag; inner spaces are not collapsed, e.g.
    /// "&lt;b&gt;x&lt;/b&gt;&lt;i&gt;y&lt;/i&gt;" gives "x  y" after trimming.
    /// </summary>
    private static string? StripTags(string? html) => html is null
        ? null
        : WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")).Trim();

    /// <summary>
    /// Returns null unless the property exists and is a JSON string; a number-valued property also
    /// gives null.
    /// </summary>
    private static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Missing or non-numeric properties read as 0; callers cast time values to long, so fractional
    /// seconds are dropped.
    /// </summary>
    private static double Number(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
}
