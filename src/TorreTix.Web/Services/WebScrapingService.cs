/*
 * Fetches HTML pages with a fixed User-Agent and parses them with AngleSharp, either turning a
 * whole page into cleaned plain text or collecting the text of elements matched by CSS selectors.
 * Single-page scrapes read and write a per-URL database cache, each step in its own short-lived
 * context, and report failures as an unsuccessful ScrapedContent carrying the exception message
 * rather than throwing, except on cancellation. Batch scraping calls the single-page path one URL
 * at a time, and all extracted text passes through Clean.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Enums;
using TorreTix.Core.Logging;
using TorreTix.Data;
using TorreTix.Data.Entities;

namespace TorreTix.Web.Services;

/// <summary>
/// Scrapes pages: the cleaned text of a URL (cached in ContentCache for <see cref="CacheLifetime"/>; a fresh scrape skips the cache),
/// a batch of URLs with progress, and the text of the elements that CSS selectors match.
/// </summary>
public class WebScrapingService
{
    public static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// Removed before extracting text, so scripts, styles and page chrome do not reach the content.
    /// </summary>
    private static readonly string[] NoiseSelectors =
        ["script", "style", "noscript", "template", "iframe", "svg", "nav", "header", "footer", "aside", "form"];

    /// <summary>
    /// A newline is inserted after each of these elements so that block boundaries survive as line
    /// breaks when TextContent joins the text.
    /// </summary>
    private const string BlockSelectors = "p,div,li,br,tr,h1,h2,h3,h4,h5,h6,section,article,blockquote,pre";

    private readonly IHttpClientFactory _httpFactory;
    private readonly IDbContextFactory<TorreTixDbContext> _dbFactory;

    public WebScrapingService(IHttpClientFactory httpFactory, IDbContextFactory<TorreTixDbContext> dbFactory)
    {
        _httpFactory = httpFactory;
        _dbFactory = dbFactory;
    }

    public async Task<ScrapedContent> ScrapeUrlAsync(string url, CancellationToken ct = default, bool fresh = false)
    {
        try
        {
            await using (var db = _dbFactory.CreateDbContext())
            {
                // Only unexpired rows count; the query runs even when fresh is true, but its
                // result is then ignored.
                var cached = await db.ContentCache.AsNoTracking()
                    .FirstOrDefaultAsync(c => c.Url == url && c.ExpiresAt > DateTime.UtcNow, ct);
                if (cached is not null && !fresh)
                    return new ScrapedContent(cached.Title ?? string.Empty, cached.CleanedContent ?? string.Empty,
                        url, IsFromCache: true, IsSuccess: true, ErrorMessage: string.Empty);
            }

            var document = await LoadAsync(url, ct);
            // The matches are copied to a list first so removing nodes does not disturb the
            // enumeration.
            foreach (var noise in document.QuerySelectorAll(string.Join(',', NoiseSelectors)).ToList())
                noise.Remove();

            // The title falls back from the page title, if non-empty after trimming, to the first
            // h1's text, then to the URL itself.
            var title = document.Title?.Trim() is { Length: > 0 } t ? t : document.QuerySelector("h1")?.TextContent.Trim() ?? url;
            foreach (var block in document.QuerySelectorAll(BlockSelectors).ToList())
                block.After(document.CreateTextNode("\n"));
            var text = Clean(document.Body?.TextContent ?? document.DocumentElement.TextContent);
            var author = document.QuerySelector("meta[name=author]")?.GetAttribute("content");

            // The new text is cached even on a fresh scrape, replacing any older entry for the
            // URL.
            await SaveToCacheAsync(url, title, text, author, ct);
            return new ScrapedContent(title, text, url, IsFromCache: false, IsSuccess: true, ErrorMessage: string.Empty);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            FileLogger.LogError(ex, $"WebScrapingService.ScrapeUrl({url})");
            return new ScrapedContent(string.Empty, string.Empty, url, IsFromCache: false, IsSuccess: false, ErrorMessage: ex.Message);
        }
    }

    public async Task<IReadOnlyList<ScrapedContent>> ScrapeBatchAsync(
        IReadOnlyList<string> urls, IProgress<int>? progress, CancellationToken ct = default)
    {
        var results = new List<ScrapedContent>(urls.Count);
        foreach (var url in urls)
        {
            // Cancellation between URLs throws instead of returning partial results;
            // ScrapeUrlAsync does not throw for ordinary failures, so a bad URL adds a failed
            // entry and the batch goes on.
            ct.ThrowIfCancellationRequested();
            results.Add(await ScrapeUrlAsync(url, ct));
            // Reports the number of URLs finished so far, e.g. 1, 2, 3 for three URLs.
            progress?.Report(results.Count);
        }
        return results;
    }

    /// <summary>The trimmed text of every element each selector matches, in selector order.</summary>
    public async Task<IReadOnlyList<string>> ScrapeWithSelectorsAsync(
        string url, IReadOnlyList<string> cssSelectors, CancellationToken ct = default)
    {
        // Download and parse errors are not caught here and reach the caller.
        var document = await LoadAsync(url, ct);
        var results = new List<string>();
        foreach (var selector in cssSelectors)
        {
            try
            {
                // Elements whose cleaned text is empty are left out, so the result need not match
                // the element count.
                results.AddRange(document.QuerySelectorAll(selector)
                    .Select(e => Clean(e.TextContent))
                    .Where(s => s.Length > 0));
            }
            catch (DomException ex)
            {
                // An invalid selector is logged and skipped; later selectors still run.
                FileLogger.LogWarning($"Invalid CSS selector '{selector}': {ex.Message}", "WebScrapingService");
            }
        }
        return results;
    }

    private async Task<IDocument> LoadAsync(string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("TorreTix/1.0");
        using var response = await _httpFactory.CreateClient("default").SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        var html = await response.Content.ReadAsStringAsync(ct);
        return await new HtmlParser().ParseDocumentAsync(html, ct);
    }

    private async Task SaveToCacheAsync(string url, string title, string text, string? author, CancellationToken ct)
    {
        await using var db = _dbFactory.CreateDbContext();
        // Matched by URL alone, ignoring expiry, so each URL keeps one row that is updated in
        // place.
        var entry = await db.ContentCache.FirstOrDefaultAsync(c => c.Url == url, ct);
        if (entry is null)
        {
            entry = new ContentCacheEntity { Url = url };
            db.ContentCache.Add(entry);
        }
        entry.SourceType = nameof(ContentSourceType.WebScrape);
        entry.Title = title;
        entry.CleanedContent = text;
        entry.Author = author;
        entry.FetchedAt = DateTime.UtcNow;
        entry.ExpiresAt = entry.FetchedAt + CacheLifetime;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Collapses each line's whitespace runs to single spaces and drops empty lines, e.g. "  a   b
    /// ", an empty line and " c" give "a b" and "c" joined by one newline; carriage returns count
    /// as whitespace, so CRLF text cleans the same way.
    /// </summary>
    private static string Clean(string text) => string.Join('\n', text
        .Split('\n')
        .Select(line => string.Join(' ', line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
        .Where(line => line.Length > 0));
}
