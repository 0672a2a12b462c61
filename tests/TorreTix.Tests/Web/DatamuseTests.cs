using System.Net;
using TorreTix.Tests.CoreAi;
using TorreTix.Tests.Data;
using TorreTix.Web.Services;

namespace TorreTix.Tests.Web;

public class DatamuseTests : DbTest
{
    /// <summary>Answers as api.datamuse.com/words does for each relation.</summary>
    private readonly FakeServer _server = new(request => request.RequestUri!.Query switch
    {
        "?rel_syn=happy&max=50" => FakeServer.Text("""[{"word":"glad","score":1200},{"word":"content","score":900}]"""),
        "?rel_ant=happy&max=50" => FakeServer.Text("""[{"word":"sad","score":800}]"""),
        "?rel_rhy=happy&max=50" => FakeServer.Text("""[{"word":"snappy","score":700}]"""),
        "?ml=tower%20with%20a%20light&md=d&max=50" => FakeServer.Text(
            """[{"word":"lighthouse","score":50,"defs":["n\ta tower with a light that gives warning"]},{"word":"beacon"}]"""),
        _ => FakeServer.Text("busy", "text/plain", HttpStatusCode.ServiceUnavailable),
    });

    [Fact]
    public async Task Words_are_looked_up_by_relation_and_kept_in_the_cache()
    {
        var api = new DatamuseApiService(_server);
        var cache = new DatamuseCacheService(this);

        var synonyms = await api.GetSynonymsAsync("happy");
        // The cache key ignores case and surrounding spaces: stored as "Happy", found as "happy ".
        // The relation is part of the key, so antonym finds nothing.
        cache.Cache("Happy", "synonym", synonyms);

        Assert.Equal([new DatamuseResult("glad", 1200, null), new DatamuseResult("content", 900, null)], synonyms);
        Assert.Equal(synonyms, cache.GetCached("happy ", "synonym"));
        Assert.Null(cache.GetCached("happy", "antonym"));
        Assert.Equal("sad", (await api.GetAntonymsAsync("happy")).Single().Word);
        Assert.Equal("snappy", (await api.GetRhymesAsync("happy")).Single().Word);
    }

    [Fact]
    public async Task The_reverse_dictionary_gives_words_with_their_definitions()
    {
        var results = await new DatamuseApiService(_server).GetMeansLikeAsync("tower with a light");

        // The part of speech before the tab becomes a bracketed prefix on the definition.
        Assert.Equal(["(n) a tower with a light that gives warning"], results[0].Definitions!);
        // A missing score reads as 0 and missing defs as null.
        Assert.Equal(("beacon", 0, null), (results[1].Word, results[1].Score, results[1].Definitions));
    }

    [Fact]
    public async Task A_server_failure_is_thrown_rather_than_answered_as_no_words()
    {
        // A 503 surfaces as an exception, so callers can tell a failed lookup from a word with no
        // results.
        await Assert.ThrowsAsync<HttpRequestException>(() => new DatamuseApiService(_server).GetSynonymsAsync("busy"));
    }

    [Fact]
    public void An_expired_cache_entry_is_not_used_and_is_refreshed_in_place()
    {
        var cache = new DatamuseCacheService(this);
        cache.Cache("word", "rhyme", [new DatamuseResult("bird", 1, null)]);
        using (var db = CreateDbContext())
        {
            // Moving the expiry into the past makes the stored entry stale without waiting.
            db.DatamuseCache.Single().ExpiresAt = DateTime.UtcNow.AddMinutes(-1);
            db.SaveChanges();
        }

        Assert.Null(cache.GetCached("word", "rhyme"));
        cache.Cache("word", "rhyme", [new DatamuseResult("heard", 2, null)]);
        Assert.Equal("heard", cache.GetCached("word", "rhyme")!.Single().Word);
        using var check = CreateDbContext();
        // Caching the same word and relation again updates the existing row instead of adding one.
        Assert.Single(check.DatamuseCache);
    }
}
