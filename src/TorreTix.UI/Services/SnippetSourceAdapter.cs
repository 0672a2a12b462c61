using TorreTix.Core.Interfaces;
using TorreTix.Data.Services;

namespace TorreTix.UI.Services;

/// <summary>
/// Adapts SnippetRepository (Data layer) to the Core ISnippetSource that
/// SnippetExpansionService reads, and counts each use of a snippet.
/// </summary>
public class SnippetSourceAdapter : ISnippetSource
{
    private readonly SnippetRepository _repo;

    public SnippetSourceAdapter(SnippetRepository repo) => _repo = repo;

    public async Task<SnippetLookupResult?> LookupAsync(string trigger)
    {
        var snippet = await _repo.GetByTriggerAsync(trigger);
        // An unknown trigger gives null; only the Id and Body are passed on to Core.
        return snippet == null ? null : new SnippetLookupResult(snippet.Id, snippet.Body);
    }

    /// <summary>
    /// The id is the one returned by LookupAsync.
    /// </summary>
    public Task IncrementUseAsync(int id) => _repo.IncrementUseAsync(id);
}
