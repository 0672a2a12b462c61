/*
 * Times a feed read to report its health, and tracks failures on a feed entity. Five failures in a
 * row mark it unhealthy, and one success resets it. Changes are made only in memory, so the caller
 * must save them.
 */
using System.Diagnostics;
using TorreTix.Data.Entities;

namespace TorreTix.Web.Services;

public class FeedValidationService
{
    private readonly FeedReaderService _feedReader;
    private const int MaxFailCount = 5;

    public FeedValidationService(FeedReaderService feedReader)
    {
        _feedReader = feedReader;
    }

    public async Task<FeedHealthResult> ValidateFeedAsync(
        string url, CancellationToken ct = default)
    {
        // The measured time covers both download and parsing; on failure it is the time until the
        // exception was caught.
        var sw = Stopwatch.StartNew();
        var result = await _feedReader.ReadFeedAsync(url, ct);
        sw.Stop();

        return new FeedHealthResult(
            IsHealthy: result.IsSuccess,
            ResponseTimeMs: (int)sw.ElapsedMilliseconds,
            ItemCount: result.Items.Count,
            ErrorMessage: result.ErrorMessage);
    }

    public void UpdateFeedHealth(RssFeedEntity feed, bool success, string? errorMessage = null)
    {
        if (success)
        {
            feed.IsHealthy = true;
            feed.FailCount = 0;
            feed.ErrorMessage = null;
            feed.LastFetched = DateTime.UtcNow;
        }
        else
        {
            feed.FailCount++;
            feed.ErrorMessage = errorMessage;

            // For example, FailCount 4 plus one failure gives 5, and the feed turns unhealthy. A
            // failure never updates LastFetched.
            if (feed.FailCount >= MaxFailCount)
            {
                feed.IsHealthy = false;
            }
        }
    }
}
