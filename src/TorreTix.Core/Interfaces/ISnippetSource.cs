/*
 * Resolves a trigger string to a snippet, or returns null.
 */
namespace TorreTix.Core.Interfaces;

public interface ISnippetSource
{
    Task<SnippetLookupResult?> LookupAsync(string trigger);
}
