/*
 * Wraps a feed reader library to parse feeds and to find feed links on web pages, and turns
 * failures into empty results instead of exceptions. AddFeedAsync chains the steps: it skips URLs
 * already stored, reads the feed, saves a new feed row to get its Id, then passes the parsed items
 * to StoreFeedItemsAsync, which inserts only links not yet stored for that feed. The caller
 * supplies the DbContext and controls its lifetime.
 */
using Microsoft.EntityFrameworkCore;
using Sagara.FeedReader;
using TorreTix.Data;
using TorreTix.Data.Entities;

namespace TorreTix.Web.Services;

public class FeedReaderService
{
    private readonly FeedReader _reader;

    public FeedReaderService(FeedReader reader)
    {
        _reader = reader;
    }

    public async Task<FeedReadResult> ReadFeedAsync(
        string url, CancellationToken ct = default)
    {
        try
        {
            var feed = await _reader.ReadFromUrlAsync(url, "TorreTix/1.0", ct);
            // Null text fields from the parsed feed become empty strings, so callers never see
            // nulls there; PublishedAt stays null when the feed gives no date.
            var items = feed.Items.Select(item => new FeedItemResult(
                    item.Title ?? string.Empty,
                    item.Link ?? string.Empty,
                    item.Description ?? string.Empty,
                    item.Content ?? string.Empty,
                    item.Author ?? string.Empty,
                    item.PublishingDate))
                .ToList();

            return new FeedReadResult(
                feed.Title ?? string.Empty,
                feed.Description ?? string.Empty,
                feed.Link ?? string.Empty,
                items,
                IsSuccess: true);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a failed result carrying the exception
            // message, and Items is an empty array so callers can still read Count.
            return new FeedReadResult(
                string.Empty, string.Empty, string.Empty,
                Array.Empty<FeedItemResult>(),
                IsSuccess: false,
                ErrorMessage: ex.Message);
        }
    }

    public async Task<IReadOnlyList<string>> DiscoverFeedUrlsAsync(
        string websiteUrl, CancellationToken ct = default)
    {
        try
        {
            var urls = await _reader.GetFeedUrlsFromPageAsync(websiteUrl, ct);
            // Entries whose Url is null are mapped to empty strings and then filtered out, so the
            // list holds only non-empty strings.
            return urls.Select(u => u.Url?.ToString() ?? string.Empty)
                       .Where(u => !string.IsNullOrEmpty(u))
                       .ToList();
        }
        catch
        {
            // Any failure, cancellation included, yields an empty list, so callers cannot tell "no
            // feeds found" from an error.
            return Array.Empty<string>();
        }
    }

    public async Task<RssFeedEntity?> AddFeedAsync(
        string url, string? folderName, TorreTixDbContext db,
        CancellationToken ct = default)
    {
        // Null means either that this exact URL string is already stored or that the read failed;
        // the caller cannot tell which.
        if (await db.RssFeeds.AnyAsync(f => f.Url == url, ct)) return null;

        var result = await ReadFeedAsync(url, ct);
        if (!result.IsSuccess) return null;

        var entity = new RssFeedEntity
        {
            Title = result.Title,
            Url = url,
            FolderName = folderName ?? "Uncategorized",
            LastFetched = DateTime.UtcNow,
            RefreshIntervalMinutes = 60,
            IsHealthy = true,
            FailCount = 0,
            IsBuiltIn = false,
            CreatedAt = DateTime.UtcNow
        };

        db.RssFeeds.Add(entity);
        // This save must come first, because EF Core assigns the generated Id only on save, and
        // StoreFeedItemsAsync needs that Id.
        await db.SaveChangesAsync(ct);

        // Items go in with a second save, so if this step fails the feed row stays saved without
        // any items.
        await StoreFeedItemsAsync(entity.Id, result.Items, db, ct);

        return entity;
    }

    public async Task<int> StoreFeedItemsAsync(
        int feedId, IReadOnlyList<FeedItemResult> items,
        TorreTixDbContext db, CancellationToken ct = default)
    {
        int newCount = 0;
        // ToHashSet runs this query synchronously. The set holds both stored links and links
        // already seen in this batch, so Add returning false skips either kind. For example, if
        // link A is stored and the incoming links are A, A, B, only B is added and 1 is returned.
        var existingLinks = db.RssFeedItems
            .Where(i => i.FeedId == feedId)
            .Select(i => i.Link)
            .ToHashSet();

        foreach (var item in items)
        {
            if (string.IsNullOrEmpty(item.Link) || !existingLinks.Add(item.Link))
                continue;

            db.RssFeedItems.Add(new RssFeedItemEntity
            {
                FeedId = feedId,
                Title = item.Title,
                Link = item.Link,
                Description = item.Description,
                Content = item.Content,
                Author = item.Author,
                PublishedAt = item.PublishedAt ?? DateTime.UtcNow,
                IsRead = false,
                IsStarred = false,
                FetchedAt = DateTime.UtcNow
            });
            newCount++;
        }

        // When nothing new was added, the database is not called.
        if (newCount > 0)
            await db.SaveChangesAsync(ct);

        return newCount;
    }
}

public record FeedReadResult(
    string Title,
    string Description,
    string Link,
    IReadOnlyList<FeedItemResult> Items,
    bool IsSuccess,
    string? ErrorMessage = null);

public record FeedItemResult(
    string Title,
    string Link,
    string Description,
    string Content,
    string Author,
    DateTime? PublishedAt);
