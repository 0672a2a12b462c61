/*
 * Spell-checks text against a Hunspell en_US dictionary loaded with WeCantSpell.Hunspell. It adds
 * a personal word list kept in the user's application-data folder and an ignore list that lasts
 * only for the session. Initialize must find both dictionary files before any check runs; until
 * then CheckText finds nothing and IsCorrect accepts every word. A word counts as correct when the
 * dictionary, the personal list or the ignore list accepts it, and both lists compare
 * case-insensitively.
 */
using System.IO;
using System.Text.RegularExpressions;
using WeCantSpell.Hunspell;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

public partial class HunspellSpellCheckService : ISpellCheckService
{
    private WordList? _dictionary;
    private readonly HashSet<string> _personalDictionary = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ignored words live only in memory and are never written to disk.
    /// </summary>
    private readonly HashSet<string> _ignoredWords = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This path is set only after the dictionary loads, so a word added before a successful
    /// Initialize stays in memory and is not saved.
    /// </summary>
    private string? _personalDictionaryPath;

    public bool IsInitialized => _dictionary is not null;

    public void Initialize(string dictionaryDirectory)
    {
        var dicPath = Path.Combine(dictionaryDirectory, "en_US.dic");
        var affPath = Path.Combine(dictionaryDirectory, "en_US.aff");

        // If either file is missing, the method returns silently and leaves the service
        // uninitialized.
        if (!File.Exists(dicPath) || !File.Exists(affPath))
            return;

        _dictionary = WordList.CreateFromFiles(dicPath, affPath);

        _personalDictionaryPath = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "TorreTix", "custom.dic");

        if (File.Exists(_personalDictionaryPath))
        {
            // Lines are trimmed and blank ones skipped. A second Initialize adds to the set
            // already held.
            foreach (var line in File.ReadAllLines(_personalDictionaryPath))
            {
                if (!string.IsNullOrWhiteSpace(line))
                    _personalDictionary.Add(line.Trim());
            }
        }
    }

    public IReadOnlyList<SpellingIssue> CheckText(string text)
    {
        if (_dictionary is null || string.IsNullOrEmpty(text))
            return Array.Empty<SpellingIssue>();

        var issues = new List<SpellingIssue>();
        foreach (var (word, offset) in ExtractWords(text))
        {
            if (ShouldSkip(word))
                continue;

            if (!_dictionary.Check(word) && !_personalDictionary.Contains(word)
                && !_ignoredWords.Contains(word))
            {
                // Each issue keeps at most five suggestions.
                var suggestions = _dictionary.Suggest(word).Take(5).ToList();
                issues.Add(new SpellingIssue(offset, word.Length, word, suggestions));
            }
        }
        return issues;
    }

    public IReadOnlyList<string> GetSuggestions(string word, int maxCount = 5)
    {
        if (_dictionary is null || string.IsNullOrWhiteSpace(word))
            return Array.Empty<string>();
        return _dictionary.Suggest(word).Take(maxCount).ToList();
    }

    public bool IsCorrect(string word)
    {
        if (_dictionary is null) return true;
        return _dictionary.Check(word) || _personalDictionary.Contains(word)
            || _ignoredWords.Contains(word);
    }

    public void AddToPersonalDictionary(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return;
        _personalDictionary.Add(word.Trim());
        SavePersonalDictionary();
    }

    public void IgnoreWord(string word)
    {
        if (!string.IsNullOrWhiteSpace(word))
            _ignoredWords.Add(word.Trim());
    }

    /// <summary>
    /// Matches runs of ASCII letters with inner apostrophes. "don't" is one word, "café" yields
    /// "caf", and "abc123" yields "abc".
    /// </summary>
    [GeneratedRegex("[a-zA-Z]+(?:'[a-zA-Z]+)*")]
    private static partial Regex WordPattern();

    private static IEnumerable<(string word, int offset)> ExtractWords(string text)
    {
        var matches = WordPattern().Matches(text);
        foreach (Match m in matches)
            yield return (m.Value, m.Index);
    }

    private static bool ShouldSkip(string word)
    {
        if (word.Length <= 1) return true;
        if (word.All(char.IsDigit)) return true;
        // All-caps words of up to four letters, such as "HTML", are treated as acronyms and
        // skipped; "HTTPS" is still checked.
        if (word.Length <= 4 && word.All(char.IsUpper)) return true;
        if (word.Any(char.IsDigit)) return true;
        return false;
    }

    private void SavePersonalDictionary()
    {
        if (_personalDictionaryPath is null) return;

        var dir = Path.GetDirectoryName(_personalDictionaryPath);
        if (dir is not null && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // The whole file is rewritten, in sorted order, on each addition.
        File.WriteAllLines(_personalDictionaryPath, _personalDictionary.Order());
    }
}
