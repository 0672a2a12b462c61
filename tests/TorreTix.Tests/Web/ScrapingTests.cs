/*
 * Tests WebScrapingService and ContentExtractionService against a FakeServer that answers by URL
 * path. The scraping tests check the cleaned text, caching in the test database, fresh fetches,
 * batch progress with failures kept, and CSS selectors. The extraction test checks that the
 * article text is found while the side content is left out.
 */
using System.Net;
using TorreTix.Tests.CoreAi;
using TorreTix.Tests.Data;
using TorreTix.Web.Services;

namespace TorreTix.Tests.Web;

public class ScrapingTests : DbTest
{
    /// <summary>
    /// The page mixes content with script, nav and footer, a meta author, repeated spaces and a
    /// line break inside a paragraph, so each cleaning rule shows in the expected text.
    /// </summary>
    private const string Page = """
        <html><head><title> Price list </title><meta name="author" content="Ana"><script>var tracking = 1;</script></head>
        <body><nav>Home | Shop</nav><h1>Spring sale</h1><p>Ink   pens are
        cheaper.</p><div class="item"><h2>Pen</h2><span class="price">3.50</span></div>
        <div class="item"><h2>Paper</h2><span class="price">1.20</span></div><footer>(c) shop</footer></body></html>
        """;

    /// <summary>
    /// Six long paragraphs inside article, with an aside outside it that extraction should drop.
    /// </summary>
    private static readonly string Article = "<html><head><title>Quiet Harbour</title></head><body><article><h1>Quiet Harbour</h1>" +
        string.Concat(Enumerable.Range(1, 6).Select(i =>
            $"<p>Paragraph {i}: the fishing boats came back to the quiet harbour before the storm, and the town waited by the long stone wall.</p>")) +
        "</article><aside>Subscribe now</aside></body></html>";

    /// <summary>
    /// Routes on the path alone, so the host in a test URL does not matter; unknown paths get a
    /// 404.
    /// </summary>
    private readonly FakeServer _server = new(request => request.RequestUri!.AbsolutePath switch
    {
        "/shop" => FakeServer.Text(Page, "text/html"),
        "/story" => FakeServer.Text(Article, "text/html"),
        _ => FakeServer.Text("gone", "text/html", HttpStatusCode.NotFound),
    });

    /// <summary>
    /// A new scraper on each access, so a cache hit in a later call has to come from the database
    /// and not from an instance.
    /// </summary>
    private WebScrapingService Scraper => new(_server, this);

    [Fact]
    public async Task Scraping_a_url_gives_clean_text_and_then_comes_from_the_cache()
    {
        var first = await Scraper.ScrapeUrlAsync("https://shop.example/shop");
        var second = await Scraper.ScrapeUrlAsync("https://shop.example/shop");

        Assert.True(first.IsSuccess);
        Assert.Equal("Price list", first.Title);
        // The title is trimmed, script, nav and footer are gone, "Ink   pens" shrinks to one
        // space, the line break inside the paragraph stays, and each block starts a new line.
        Assert.Equal("Spring sale\nInk pens are\ncheaper.\nPen\n3.50\nPaper\n1.20", first.CleanedContent);
        Assert.Equal((true, first.CleanedContent), (second.IsFromCache, second.CleanedContent));
        // Only the first call reached the server; the second came from the cache.
        Assert.Single(_server.Requests);
        await using var db = CreateDbContext();
        // The meta author is saved with the cached row.
        Assert.Equal("Ana", db.ContentCache.Single().Author);
    }

    [Fact]
    public async Task A_fresh_scrape_fetches_the_page_instead_of_the_cache()
    {
        await Scraper.ScrapeUrlAsync("https://shop.example/shop");
        // fresh: true skips the cache, so the server has now seen two requests.
        var fresh = await Scraper.ScrapeUrlAsync("https://shop.example/shop", fresh: true);

        Assert.Equal((false, 2), (fresh.IsFromCache, _server.Requests.Count));
    }

    [Fact]
    public async Task A_batch_reports_progress_and_keeps_failures()
    {
        var steps = new List<int>();

        // Progress reports the number of URLs handled so far, the failed one included.
        var results = await Scraper.ScrapeBatchAsync(["https://shop.example/shop", "https://shop.example/missing"], new SyncProgress<int>(steps.Add));

        Assert.Equal([true, false], results.Select(r => r.IsSuccess));
        // The failed result keeps an error message that mentions the 404 status.
        Assert.Contains("404", results[1].ErrorMessage);
        Assert.Equal([1, 2], steps);
    }

    [Fact]
    public async Task Selectors_give_the_text_of_each_match_and_skip_invalid_ones()
    {
        // "[[bad" is not a valid selector and is skipped; the matches come selector by selector,
        // each in document order.
        var results = await Scraper.ScrapeWithSelectorsAsync("https://shop.example/shop", [".item h2", "[[bad", ".price"]);

        Assert.Equal(["Pen", "Paper", "3.50", "1.20"], results);
    }

    [Fact]
    public async Task Extraction_gives_the_readable_article_or_a_failure()
    {
        // Built with only the HTTP handler, so extraction does not touch the cache.
        var extraction = new ContentExtractionService(_server);

        var article = await extraction.ExtractArticleAsync("https://news.example/story");
        var missing = await extraction.ExtractArticleAsync("https://news.example/none");

        Assert.True(article.IsSuccess);
        Assert.Equal("Quiet Harbour", article.Title);
        Assert.Contains("Paragraph 6: the fishing boats", article.TextContent);
        Assert.DoesNotContain("Subscribe", article.TextContent);
        // A 404 gives a failed result, not an exception.
        Assert.False(missing.IsSuccess);
    }
}
