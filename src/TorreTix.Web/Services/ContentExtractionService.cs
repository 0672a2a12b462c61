/*
 * Downloads a page with a fixed User-Agent on the "default" named client and hands the HTML and
 * its URL to SmartReader to pull out the article. A readable article yields success with its title
 * and trimmed text; an unreadable one yields failure but keeps the title. Any download or parsing
 * error is logged and returns a failure with empty strings, unless cancellation was requested, in
 * which case it propagates.
 */
using TorreTix.Core.Logging;

namespace TorreTix.Web.Services;

public record ExtractedArticle(bool IsSuccess, string Title, string TextContent);

/// <summary>Fetches a page and extracts its readable article (Readability, through SmartReader).</summary>
public class ContentExtractionService
{
    private readonly IHttpClientFactory _httpFactory;

    public ContentExtractionService(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    public async Task<ExtractedArticle> ExtractArticleAsync(string url, CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd("TorreTix/1.0");
            using var response = await _httpFactory.CreateClient("default").SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
            var html = await response.Content.ReadAsStringAsync(ct);

            var article = new SmartReader.Reader(url, html).GetArticle();
            return article.IsReadable
                ? new ExtractedArticle(true, article.Title ?? string.Empty, article.TextContent?.Trim() ?? string.Empty)
                : new ExtractedArticle(false, article.Title ?? string.Empty, string.Empty);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            FileLogger.LogError(ex, $"ContentExtractionService.ExtractArticle({url})");
            return new ExtractedArticle(false, string.Empty, string.Empty);
        }
    }
}
