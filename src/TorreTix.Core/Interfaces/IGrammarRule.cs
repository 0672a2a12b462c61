/*
 * One grammar check, yielding zero or more issues for a text as an enumerable.
 */
using TorreTix.Core.Models;

namespace TorreTix.Core.Interfaces;

public interface IGrammarRule
{
    IEnumerable<GrammarIssue> Check(string text);
}
