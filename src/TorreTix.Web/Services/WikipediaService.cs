/*
 * Fetches content from the Wikipedia REST API and maps the JSON into ContentItem values: a random
 * article summary, a summary by title, and today's "On This Day" events. Every request goes
 * through GetStringAsync. It builds an absolute URI from the static client's base address and
 * sends it with the factory's "default" client when a factory was supplied, or else with the
 * shared static client. Both summary methods use ParseSummary for the summary JSON shape. Every
 * public method catches all exceptions, including cancellation: the summary methods return null
 * and the events method returns an empty list.
 */
using System.Text.Json;
using TorreTix.Core.Enums;
using TorreTix.Core.Models;

namespace TorreTix.Web.Services;

public class WikipediaService
{
    /// <summary>
    /// Created once in the static constructor. Its BaseAddress is also used to build request URIs
    /// when a factory client sends the request.
    /// </summary>
    private static readonly HttpClient Http;
    private readonly IHttpClientFactory? _httpClientFactory;

    static WikipediaService()
    {
        Http = new HttpClient
        {
            BaseAddress = new Uri("https://en.wikipedia.org/api/rest_v1/"),
            Timeout = TimeSpan.FromSeconds(15)
        };
        Http.DefaultRequestHeaders.Add("User-Agent", "TorreTix/1.0");
    }

    /// <param name="httpClientFactory">The app's factory (client "default"); the shared client when null.</param>
    public WikipediaService(IHttpClientFactory? httpClientFactory = null)
    {
        // When this is null, every request uses the shared static client.
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Gets a random Wikipedia article.
    /// </summary>
    public async Task<ContentItem?> GetRandomArticleAsync(CancellationToken ct = default)
    {
        try
        {
            // The path has no leading slash, so it is appended to the base URI's trailing "/",
            // giving .../api/rest_v1/page/random/summary.
            var json = await GetStringAsync("page/random/summary", ct);
            return ParseSummary(json, "Wikipedia Random");
        }
        catch
        {
            // This catch also takes non-success HTTP statuses and a cancelled token, so callers
            // get null rather than an exception.
            return null;
        }
    }

    /// <summary>
    /// Gets a Wikipedia article by title.
    /// </summary>
    public async Task<ContentItem?> GetArticleSummaryAsync(string title, CancellationToken ct = default)
    {
        try
        {
            // Escaping keeps the title inside one path segment. For example, "AC/DC" becomes
            // "AC%2FDC" and "New York" becomes "New%20York".
            var encoded = Uri.EscapeDataString(title);
            var json = await GetStringAsync($"page/summary/{encoded}", ct);
            return ParseSummary(json, "Wikipedia");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gets "On This Day" events from Wikipedia.
    /// </summary>
    public async Task<IReadOnlyList<ContentItem>> GetOnThisDayAsync(CancellationToken ct = default)
    {
        try
        {
            var now = DateTime.UtcNow;
            // The date comes from UTC with zero-padded month and day, so 5 March requests
            // feed/onthisday/all/03/05. Near midnight this can differ from the local date.
            var json = await GetStringAsync($"feed/onthisday/all/{now:MM}/{now:dd}", ct);
            
            using var doc = JsonDocument.Parse(json);
            var items = new List<ContentItem>();
            
            if (doc.RootElement.TryGetProperty("events", out var events))
            {
                // Only the first 20 events are kept, in feed order. A missing "events" property
                // yields an empty list.
                foreach (var evt in events.EnumerateArray().Take(20))
                {
                    var text = evt.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
                    // If the year is not an integer, GetInt32 throws and the outer catch returns
                    // an empty list, which discards items already built.
                    var year = evt.TryGetProperty("year", out var y) ? y.GetInt32().ToString() : "";
                    
                    // Try to get a linked article
                    var articleUrl = "";
                    // A default JsonElement has ValueKind Undefined, so an event without "pages"
                    // falls through to the plain item below.
                    var pages = evt.TryGetProperty("pages", out var p) ? p : default;
                    if (pages.ValueKind == JsonValueKind.Array)
                    {
                        // On an empty array FirstOrDefault yields an Undefined element, which also
                        // leads to the plain item.
                        var first = pages.EnumerateArray().FirstOrDefault();
                        if (first.ValueKind == JsonValueKind.Object)
                        {
                            if (first.TryGetProperty("content_urls", out var urls) &&
                                urls.TryGetProperty("desktop", out var desktop) &&
                                desktop.TryGetProperty("page", out var page))
                            {
                                articleUrl = page.GetString() ?? "";
                            }
                            
                            var pageTitle = first.TryGetProperty("title", out var pt) ? pt.GetString() ?? text : text;
                            items.Add(new ContentItem(
                                $"{year}: {pageTitle}",
                                text,
                                articleUrl,
                                "Wikipedia - On This Day",
                                Source: ContentSourceType.Wikipedia));
                            // This skips the fallback add, so each event produces exactly one
                            // item.
                            continue;
                        }
                    }
                    
                    // In the fallback the heading uses the event text and the URL stays empty. For
                    // example, year 1969 with text "Apollo 11 lands" gives "1969: Apollo 11
                    // lands".
                    items.Add(new ContentItem(
                        $"{year}: {text}",
                        text,
                        articleUrl,
                        "Wikipedia - On This Day",
                        Source: ContentSourceType.Wikipedia));
                }
            }
            
            return items;
        }
        catch
        {
            return Array.Empty<ContentItem>();
        }
    }

    /// <summary>
    /// Missing fields become empty strings and a missing thumbnail leaves ImageUrl null. Malformed
    /// JSON returns null here rather than throwing.
    /// </summary>
    private static ContentItem? ParseSummary(string json, string source)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            
            var title = root.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
            var extract = root.TryGetProperty("extract", out var e) ? e.GetString() ?? "" : "";
            var url = "";
            if (root.TryGetProperty("content_urls", out var urls) &&
                urls.TryGetProperty("desktop", out var desktop) &&
                desktop.TryGetProperty("page", out var page))
            {
                url = page.GetString() ?? "";
            }
            
            string? imageUrl = null;
            if (root.TryGetProperty("thumbnail", out var thumb) &&
                thumb.TryGetProperty("source", out var src))
            {
                imageUrl = src.GetString();
            }
            
            return new ContentItem(title, extract, url, source, ImageUrl: imageUrl, Source: ContentSourceType.Wikipedia);
        }
        catch
        {
            return null;
        }
    }

    private async Task<string> GetStringAsync(string path, CancellationToken ct)
    {
        // The URI is absolute, so the factory client's own BaseAddress does not affect where the
        // request goes.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Http.BaseAddress!, path));
        request.Headers.UserAgent.ParseAdd("TorreTix/1.0");
        // Only the request and response are disposed here, not the client.
        using var response = await (_httpClientFactory?.CreateClient("default") ?? Http).SendAsync(request, ct);
        // A non-2xx status throws here, and the public methods' catch blocks turn that into null
        // or an empty list.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }
}
