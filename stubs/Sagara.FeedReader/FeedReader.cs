// Stand-in for Sagara.FeedReader (not served): the instance FeedReader that FeedReaderService calls,
// handing the work on to CodeHollow.FeedReader.
using CodeHollow.FeedReader;
using Reader = CodeHollow.FeedReader.FeedReader;

namespace Sagara.FeedReader;

public class FeedReader
{
    public Task<Feed> ReadFromUrlAsync(string url, string userAgent, CancellationToken ct)
        => Reader.ReadAsync(url, ct, autoRedirect: true, userAgent: userAgent);

    public Task<IEnumerable<HtmlFeedLink>> GetFeedUrlsFromPageAsync(string url, CancellationToken ct)
        => Reader.GetFeedUrlsFromUrlAsync(url, ct);
}
