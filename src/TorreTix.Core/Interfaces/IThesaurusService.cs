/*
 * Loads thesaurus data from a folder, reports whether it is loaded, and looks up words.
 */
using TorreTix.Core.Models;

namespace TorreTix.Core.Interfaces;

public interface IThesaurusService
{
    bool IsLoaded { get; }

    void Load(string dataDirectory);

    IReadOnlyList<ThesaurusResult> Lookup(string word);
}
