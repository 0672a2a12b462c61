using System.Net.Http.Json;

namespace TorreTix.Web.Services;

/// <summary>A word from Datamuse; <see cref="Definitions"/> read "(pos) definition".</summary>
public record DatamuseResult(string Word, int Score, string[]? Definitions);

/// <summary>
/// Client for the Datamuse word-finding API (<c>https://api.datamuse.com/words</c>).
/// Failures are thrown, so that the caller does not cache an empty answer.
/// </summary>
public class DatamuseApiService
{
    public const string BaseUrl = "https://api.datamuse.com/words";

    private readonly IHttpClientFactory _httpFactory;

    public DatamuseApiService(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    public Task<List<DatamuseResult>> GetSynonymsAsync(string word, CancellationToken ct = default)
        => QueryAsync($"rel_syn={Uri.EscapeDataString(word)}", ct);

    public Task<List<DatamuseResult>> GetAntonymsAsync(string word, CancellationToken ct = default)
        => QueryAsync($"rel_ant={Uri.EscapeDataString(word)}", ct);

    public Task<List<DatamuseResult>> GetRhymesAsync(string word, CancellationToken ct = default)
        => QueryAsync($"rel_rhy={Uri.EscapeDataString(word)}", ct);

    /// <summary>Reverse dictionary: words whose meaning matches the description, with definitions.</summary>
    public Task<List<DatamuseResult>> GetMeansLikeAsync(string description, CancellationToken ct = default)
        => QueryAsync($"ml={Uri.EscapeDataString(description)}&md=d", ct);

    private async Task<List<DatamuseResult>> QueryAsync(string query, CancellationToken ct)
    {
        // Each query is capped at 50 results, and a null JSON body becomes an empty list.
        var words = await _httpFactory.CreateClient("default")
            .GetFromJsonAsync<List<DatamuseWord>>($"{BaseUrl}?{query}&max=50", ct) ?? [];
        // Entries without a word are dropped. Definitions arrive as "pos<TAB>text" and become
        // "(pos) text", e.g. "n\tan animal" gives "(n) an animal". A definition without a tab is
        // kept as it is.
        return words
            .Where(w => !string.IsNullOrWhiteSpace(w.word))
            .Select(w => new DatamuseResult(w.word!, w.score,
                w.defs?.Select(d => d.Split('\t', 2) is [var pos, var text] ? $"({pos}) {text}" : d).ToArray()))
            .ToList();
    }

    /// <summary>
    /// Parameter names mirror the Datamuse JSON fields.
    /// </summary>
    private sealed record DatamuseWord(string? word, int score, string[]? defs);
}
