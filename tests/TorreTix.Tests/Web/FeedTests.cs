/*
 * Tests the feed services against a real HTTP feed served on loopback, with a test database from
 * DbTest. LoopbackSite reads the mutable _feed field on each request, so a test changes what the
 * server returns by assigning _feed before it fetches. The tests cover adding feeds, removing
 * duplicate items and feeds, validation, the failure count that marks a feed unhealthy, and
 * refreshes that store only new items and raise RefreshCompleted with the count.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Tests.Data;
using TorreTix.Web.Services;

namespace TorreTix.Tests.Web;

public class FeedTests : DbTest, IDisposable
{
    /// <summary>
    /// Starts as two items, a and b, so every test that leaves it alone expects two stored items.
    /// </summary>
    private string _feed = Rss("a", "b");
    private readonly LoopbackSite _site;
    private readonly FeedReaderService _reader = new(new Sagara.FeedReader.FeedReader());

    public FeedTests()
    {
        // Only /feed.xml answers, and any other path gets a 404, which the validation test uses
        // for missing.xml.
        _site = new LoopbackSite(path => path == "/feed.xml"
            ? (200, "application/rss+xml", _feed)
            : (404, "text/plain", "not found"));
    }

    private string FeedUrl => _site.BaseUrl + "feed.xml";

    private static string Rss(params string[] slugs) =>
        "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Torre News</title><link>http://news.example/</link>" +
        "<description>Daily</description>" +
        string.Concat(slugs.Select(s => $"<item><title>Story {s}</title><link>http://news.example/{s}</link>" +
            $"<description>About {s}</description><pubDate>Tue, 08 Dec 2026 10:00:00 GMT</pubDate></item>")) +
        "</channel></rss>";

    [Fact]
    public async Task Adding_a_feed_reads_it_and_stores_its_items()
    {
        await using var db = CreateDbContext();
        var feed = await _reader.AddFeedAsync(FeedUrl, "World", db);

        Assert.NotNull(feed);
        Assert.Equal(("Torre News", "World"), (feed.Title, feed.FolderName));
        // The assertion sorts by title because it does not rely on the order in which items are
        // stored.
        var items = await db.RssFeedItems.Where(i => i.FeedId == feed.Id).OrderBy(i => i.Title).ToListAsync();
        Assert.Equal(["Story a", "Story b"], items.Select(i => i.Title));
    }

    [Fact]
    public async Task An_item_repeated_within_one_fetch_is_stored_once()
    {
        // Three items with only two distinct slugs, so two stored rows means the duplicate within
        // one fetch was dropped.
        _feed = Rss("a", "a", "b");
        await using var db = CreateDbContext();
        var feed = await _reader.AddFeedAsync(FeedUrl, null, db);

        Assert.Equal(2, await db.RssFeedItems.CountAsync(i => i.FeedId == feed!.Id));
    }

    [Fact]
    public async Task Adding_a_feed_again_does_not_duplicate_it()
    {
        await using var db = CreateDbContext();
        await _reader.AddFeedAsync(FeedUrl, null, db);

        // A second add of the same URL returns null even with a different folder name, and the
        // feed and item counts stay at 1 and 2.
        Assert.Null(await _reader.AddFeedAsync(FeedUrl, "Other", db));
        Assert.Equal(1, await db.RssFeeds.CountAsync());
        Assert.Equal(2, await db.RssFeedItems.CountAsync());
    }

    [Fact]
    public async Task Validation_times_the_feed_and_counts_items_or_reports_the_failure()
    {
        var validation = new FeedValidationService(_reader);

        var good = await validation.ValidateFeedAsync(FeedUrl);
        var bad = await validation.ValidateFeedAsync(_site.BaseUrl + "missing.xml");

        // The default feed has two items, so a healthy result reports 2 and no error.
        Assert.Equal((true, 2, null), (good.IsHealthy, good.ItemCount, good.ErrorMessage));
        Assert.False(bad.IsHealthy);
        Assert.NotNull(bad.ErrorMessage);
    }

    [Fact]
    public void A_feed_turns_unhealthy_after_five_failures_and_recovers_on_success()
    {
        var validation = new FeedValidationService(_reader);
        var feed = new TorreTix.Data.Entities.RssFeedEntity();

        // Four failures leave the feed healthy; the fifth sets IsHealthy false, FailCount 5 and
        // keeps the last message.
        for (var i = 0; i < 4; i++) validation.UpdateFeedHealth(feed, false, "timeout");
        Assert.True(feed.IsHealthy);
        validation.UpdateFeedHealth(feed, false, "timeout");
        Assert.Equal((false, 5, "timeout"), (feed.IsHealthy, feed.FailCount, feed.ErrorMessage));

        // One success resets FailCount to 0 and clears the error message.
        validation.UpdateFeedHealth(feed, true);
        Assert.Equal((true, 0, null), (feed.IsHealthy, feed.FailCount, feed.ErrorMessage));
    }

    [Fact]
    public async Task Refreshing_stores_only_new_items_and_counts_failures()
    {
        // The feed is added in its own context, which is disposed before the refresh, so the
        // refresh works from stored rows.
        await using (var db = CreateDbContext())
            await _reader.AddFeedAsync(FeedUrl, null, db);
        var refresh = new FeedRefreshService(_reader, new FeedValidationService(_reader), this);
        var reported = new List<int>();
        refresh.RefreshCompleted += (_, n) => reported.Add(n);

        _feed = Rss("a", "b", "c");
        // Items a and b are already stored, so only c is new and the run returns 1.
        Assert.Equal(1, await refresh.RefreshAllAsync());

        // A body that is not RSS makes the next fetch fail.
        _feed = "<html>not a feed</html>";
        await using var check = CreateDbContext();
        var feedId = (await check.RssFeeds.SingleAsync()).Id;
        Assert.Equal(0, await refresh.RefreshFeedAsync(feedId));

        // The event fired for both runs, including the failed one, which reported 0.
        Assert.Equal([1, 0], reported);
        Assert.Equal(3, await check.RssFeedItems.CountAsync());
        // AsNoTracking is needed because check already tracks this feed from the earlier query,
        // and a tracked query would return that instance with its old FailCount.
        Assert.Equal(1, (await check.RssFeeds.AsNoTracking().SingleAsync()).FailCount);
    }

    /// <summary>
    /// Hides DbTest.Dispose; it stops the listener, then runs the base cleanup.
    /// </summary>
    public new void Dispose()
    {
        _site.Dispose();
        base.Dispose();
    }
}
