using System.Net;
using TorreTix.Core.Enums;
using TorreTix.Tests.CoreAi;
using TorreTix.Web.Services;

namespace TorreTix.Tests.Web;

/// <summary>
/// The aggregation and Wikipedia services against a fake server that answers each source's
/// endpoints. Any other URL gets a 404.
/// </summary>
public class AggregationTests
{
    private static string Rss(string items) =>
        $"<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>x</title><link>https://x/</link>{items}</channel></rss>";

    /// <summary>
    /// Prefix matches cover endpoints whose query strings or date paths vary. Exact URLs cover
    /// fixed endpoints.
    /// </summary>
    private static HttpResponseMessage Answer(HttpRequestMessage request)
    {
        var url = request.RequestUri!.ToString();
        return url switch
        {
            _ when url.StartsWith("https://news.google.com/rss") => FakeServer.Text(Rss(
                "<item><title>Rates held</title><link>https://news.google.com/a1</link>" +
                "<description>&lt;a href=\"x\"&gt;Rates held&lt;/a&gt; by the bank</description>" +
                "<source url=\"https://reuters.com\">Reuters</source><pubDate>Wed, 09 Dec 2026 08:00:00 GMT</pubDate></item>"),
                "application/rss+xml"),
            _ when url.StartsWith("https://trends.google.com/") => FakeServer.Text(Rss(
                "<item><title>comet</title><link>https://trends.google.com/trending/rss?geo=US</link></item>"), "application/rss+xml"),
            "https://en.wikipedia.org/api/rest_v1/page/summary/Comet" => FakeServer.Text(
                """{"title":"Comet","extract":"An icy body.","content_urls":{"desktop":{"page":"https://en.wikipedia.org/wiki/Comet"}},"thumbnail":{"source":"https://img/comet.png"}}"""),
            _ when url.StartsWith("https://en.wikipedia.org/api/rest_v1/feed/onthisday/all/") => FakeServer.Text(
                """{"events":[{"text":"Moon landing","year":1969,"pages":[{"title":"Apollo 11","content_urls":{"desktop":{"page":"https://en.wikipedia.org/wiki/Apollo_11"}}}]},{"text":"No page","year":1901}]}"""),
            "https://hacker-news.firebaseio.com/v0/topstories.json" => FakeServer.Text("[11, 12, 13]"),
            "https://hacker-news.firebaseio.com/v0/item/11.json" => FakeServer.Text(
                """{"id":11,"title":"Show HN: TorreTix","url":"https://torretix.example","by":"ana","time":1765267200,"score":120,"descendants":30}"""),
            "https://hacker-news.firebaseio.com/v0/item/12.json" => FakeServer.Text("""{"id":12,"title":"Ask HN: Editors?","by":"bo","time":1765267200}"""),
            "https://hacker-news.firebaseio.com/v0/item/13.json" => FakeServer.Text("oops", status: HttpStatusCode.InternalServerError),
            _ when url.StartsWith("https://www.reddit.com/r/popular/hot.json") => FakeServer.Text(
                """{"data":{"children":[{"data":{"title":"Cats &amp; dogs","selftext":"","url":"https://i.redd.it/x.jpg","permalink":"/r/aww/1","author":"kim","created_utc":1765267200.0,"thumbnail":"self","subreddit_name_prefixed":"r/aww"}}]}}"""),
            _ => FakeServer.Text("{}", status: HttpStatusCode.NotFound),
        };
    }

    private readonly FakeServer _server = new(Answer);
    private readonly WikipediaService _wikipedia;
    private readonly ContentAggregationService _aggregation;

    public AggregationTests()
    {
        _wikipedia = new WikipediaService(_server);
        _aggregation = new ContentAggregationService(_server, _wikipedia);
    }

    [Fact]
    public async Task Google_News_headlines_carry_their_publisher()
    {
        var item = Assert.Single(await _aggregation.GetGoogleNewsHeadlinesAsync());

        // The escaped anchor in the description is stripped but its text is kept, which leaves the
        // double space before "by". The publisher comes from the item's source element.
        Assert.Equal(("Rates held", "Rates held  by the bank", "Reuters", ContentSourceType.GoogleNews),
            (item.Title, item.Description, item.SourceName, item.Source));
    }

    [Fact]
    public async Task Trending_lists_search_trends_then_wikipedias_on_this_day()
    {
        var items = await _aggregation.GetTrendingAsync();

        // Search trends come first, then on-this-day events titled "year: page title". An event
        // with no pages falls back to its own text.
        Assert.Equal(["comet", "1969: Apollo 11", "1901: No page"], items.Select(i => i.Title));
        // A trend links to a Google search for its title, not to the link in the trends feed.
        Assert.Equal("https://www.google.com/search?q=comet", items[0].Url);
        Assert.Equal("https://en.wikipedia.org/wiki/Apollo_11", items[1].Url);
    }

    [Fact]
    public async Task Hacker_News_top_stories_skip_the_ones_that_fail()
    {
        var items = await _aggregation.GetHackerNewsTopAsync();

        // Item 13 answers 500 and is left out. The remaining stories keep the order of the
        // top-stories list.
        Assert.Equal(["Show HN: TorreTix", "Ask HN: Editors?"], items.Select(i => i.Title));
        // The description is built from score and descendants as points and comments.
        Assert.Equal(("https://torretix.example", "120 points · 30 comments", "ana"), (items[0].Url, items[0].Description, items[0].Author));
        // Item 12 has no url, so it links to the Hacker News discussion page for its id.
        Assert.Equal("https://news.ycombinator.com/item?id=12", items[1].Url);
    }

    [Fact]
    public async Task Reddit_hot_posts_are_read_from_the_listing()
    {
        var item = Assert.Single(await _aggregation.GetRedditHotAsync());

        // The HTML entity in the title is decoded, and a thumbnail of "self" gives no image.
        Assert.Equal(("Cats & dogs", "r/aww", "kim", null, ContentSourceType.Reddit),
            (item.Title, item.SourceName, item.Author, item.ImageUrl, item.Source));
        // created_utc is read as Unix seconds in UTC.
        Assert.Equal(new DateTime(2025, 12, 9, 8, 0, 0, DateTimeKind.Utc), item.PublishedAt);
    }

    [Fact]
    public async Task A_source_that_fails_gives_no_items()
    {
        // Every request answers 503. Each source then yields an empty list instead of throwing.
        var broken = new ContentAggregationService(new FakeServer(_ => FakeServer.Text("down", status: HttpStatusCode.ServiceUnavailable)), _wikipedia);

        Assert.Empty(await broken.GetGoogleNewsHeadlinesAsync());
        Assert.Empty(await broken.GetRedditHotAsync());
    }

    [Fact]
    public async Task Wikipedia_gives_an_article_summary_and_nothing_for_an_unknown_title()
    {
        var article = await _wikipedia.GetArticleSummaryAsync("Comet");

        Assert.Equal(("Comet", "An icy body.", "https://en.wikipedia.org/wiki/Comet", "https://img/comet.png"),
            (article!.Title, article.Description, article.Url, article.ImageUrl));
        // An unknown title hits the 404 fallback, which gives null rather than an exception.
        Assert.Null(await _wikipedia.GetArticleSummaryAsync("Nope"));
    }
}
