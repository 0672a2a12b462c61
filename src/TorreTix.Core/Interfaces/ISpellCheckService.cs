/*
 * Initialized from a dictionary folder, then checks text, tests single words and suggests up to
 * maxCount corrections (five by default); it also records added or ignored words.
 */
using TorreTix.Core.Models;

namespace TorreTix.Core.Interfaces;

public interface ISpellCheckService
{
    bool IsInitialized { get; }

    void Initialize(string dictionaryDirectory);

    IReadOnlyList<SpellingIssue> CheckText(string text);

    IReadOnlyList<string> GetSuggestions(string word, int maxCount = 5);

    bool IsCorrect(string word);

    void AddToPersonalDictionary(string word);

    void IgnoreWord(string word);
}
