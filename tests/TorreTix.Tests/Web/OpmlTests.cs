/*
 * Tests OpmlService: importing reads nested outlines as feeds with their folder and drops repeated
 * feed URLs, and exporting writes XML that imports back to the same entries.
 */
using TorreTix.Web.Services;

namespace TorreTix.Tests.Web;

public class OpmlTests
{
    private readonly OpmlService _opml = new();

    [Fact]
    public void Import_reads_feeds_with_their_folders_once_each()
    {
        // The second entry uses lowercase xmlurl and is still read; the HN feed under "Tech again"
        // repeats a URL already seen, so only the first one and its folder "Tech" remain.
        const string xml = """
            <?xml version="1.0"?>
            <opml version="2.0"><head><title>Mine</title></head><body>
              <outline text="Tech"><outline text="HN" type="rss" xmlUrl="https://hn.example/rss" htmlUrl="https://hn.example/"/></outline>
              <outline text="Loose" type="rss" xmlurl="https://loose.example/feed"/>
              <outline text="Tech again"><outline text="HN" type="rss" xmlUrl="https://hn.example/rss"/></outline>
            </body></opml>
            """;

        var entries = _opml.ImportOpml(xml);

        // A feed directly in body has no folder, and a missing htmlUrl gives null.
        Assert.Equal(
            [new OpmlExportEntry("HN", "https://hn.example/rss", "https://hn.example/", "Tech"),
             new OpmlExportEntry("Loose", "https://loose.example/feed", null, null)],
            entries);
    }

    [Fact]
    public void Export_groups_feeds_by_folder_and_imports_back()
    {
        OpmlExportEntry[] feeds =
        [
            new("A & B", "https://a.example/rss", null, "News"),
            new("C", "https://c.example/rss", "https://c.example/", null),
        ];

        // The "&" in "A & B" has to be escaped in the export for the round trip to give the same
        // title.
        var xml = _opml.ExportOpml(feeds, "TorreTix Feed Subscriptions");

        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", xml);
        Assert.Contains("<title>TorreTix Feed Subscriptions</title>", xml);
        // Both sides are sorted by title because the export groups feeds by folder and may change
        // their order.
        Assert.Equal(feeds.OrderBy(f => f.Title), _opml.ImportOpml(xml).OrderBy(f => f.Title));
    }
}
