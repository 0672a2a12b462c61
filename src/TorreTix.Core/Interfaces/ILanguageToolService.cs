/*
 * Checks text asynchronously through LanguageTool with optional cancellation; IsAvailable reports
 * whether the service can be used.
 */
using TorreTix.Core.Models;

namespace TorreTix.Core.Interfaces;

public interface ILanguageToolService
{
    Task<IReadOnlyList<GrammarIssue>> CheckAsync(string text, CancellationToken ct = default);

    bool IsAvailable { get; }
}
