/*
 * Runs grammar checking over a text and returns the issues as a read-only list.
 */
using TorreTix.Core.Models;

namespace TorreTix.Core.Interfaces;

public interface IGrammarService
{
    IReadOnlyList<GrammarIssue> Check(string text);
}
