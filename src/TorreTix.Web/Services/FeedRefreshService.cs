/*
 * Reads each feed through FeedReaderService, records the outcome with FeedValidationService and
 * passes successful items on to be stored, all within one database context per public call. Feeds
 * are refreshed one after another, and the completion event fires only after the run returns
 * normally.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Data;
using TorreTix.Data.Entities;

namespace TorreTix.Web.Services;

/// <summary>
/// Re-reads stored feeds, keeps their health up to date and stores the new items.
/// Both refresh methods return the number of new items and raise <see cref="RefreshCompleted"/> with it.
/// </summary>
public class FeedRefreshService
{
    private readonly FeedReaderService _feedReader;
    private readonly FeedValidationService _validation;
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public event EventHandler<int>? RefreshCompleted;

    public FeedRefreshService(FeedReaderService feedReader, FeedValidationService validation,
        IDbContextFactory<TorreTixDbContext> factory)
    {
        _feedReader = feedReader;
        _validation = validation;
        _factory = factory;
    }

    public async Task<int> RefreshAllAsync(CancellationToken ct = default)
    {
        await using var db = _factory.CreateDbContext();
        var total = 0;
        // An exception thrown while refreshing one feed ends the whole run and skips the event.
        foreach (var feed in await db.RssFeeds.ToListAsync(ct))
            total += await RefreshAsync(feed, db, ct);

        RefreshCompleted?.Invoke(this, total);
        return total;
    }

    public async Task<int> RefreshFeedAsync(int feedId, CancellationToken ct = default)
    {
        await using var db = _factory.CreateDbContext();
        var feed = await db.RssFeeds.FindAsync([feedId], ct);
        // An unknown id gives 0 but still raises RefreshCompleted.
        var count = feed is null ? 0 : await RefreshAsync(feed, db, ct);

        RefreshCompleted?.Invoke(this, count);
        return count;
    }

    private async Task<int> RefreshAsync(RssFeedEntity feed, TorreTixDbContext db, CancellationToken ct)
    {
        var result = await _feedReader.ReadFeedAsync(feed.Url, ct);
        _validation.UpdateFeedHealth(feed, result.IsSuccess, result.ErrorMessage);
        // Health is saved before items are stored, so it persists even if storing then fails.
        await db.SaveChangesAsync(ct);

        return result.IsSuccess
            ? await _feedReader.StoreFeedItemsAsync(feed.Id, result.Items, db, ct)
            : 0;
    }
}
