/*
 * Wraps a WordNet engine that is loaded from a data directory once. Lookup turns each synonym set
 * found for a word into a ThesaurusResult holding part of speech, gloss, synonyms and antonyms.
 * Before a successful load, Lookup returns an empty list.
 */
using Syn.WordNet;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

public class WordNetThesaurusService : IThesaurusService
{
    private readonly WordNetEngine _engine = new();

    public bool IsLoaded => _engine.IsLoaded;

    /// <summary>
    /// Returns silently if already loaded or if the directory does not exist, so IsLoaded is the
    /// only way to tell whether loading happened.
    /// </summary>
    public void Load(string dataDirectory)
    {
        if (_engine.IsLoaded)
            return;

        if (!Directory.Exists(dataDirectory))
            return;

        _engine.LoadFromDirectory(dataDirectory);
    }

    public IReadOnlyList<ThesaurusResult> Lookup(string word)
    {
        if (!_engine.IsLoaded || string.IsNullOrWhiteSpace(word))
            return [];

        // The engine is queried with the trimmed lowercase form, while each result's Word keeps
        // the caller's original text.
        var normalized = word.Trim().ToLowerInvariant();
        var results = new List<ThesaurusResult>();

        foreach (var synSet in _engine.GetSynSets(normalized))
        {
            var antonyms = synSet.GetRelatedSynSets(SynSetRelation.Antonym, false)
                .SelectMany(s => s.Words)
                .Distinct()
                .ToList();

            // The looked-up word itself is left out, and WordNet's underscore-joined multi-word
            // entries become spaced, e.g. "ice_cream" becomes "ice cream"; antonyms are made
            // distinct but synonyms are not.
            var synonyms = synSet.Words
                .Where(w => !w.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                .Select(w => w.Replace('_', ' '))
                .ToList();

            results.Add(new ThesaurusResult
            {
                Word = word,
                PartOfSpeech = FormatPos(synSet.PartOfSpeech),
                Definition = synSet.Gloss ?? string.Empty,
                Synonyms = synonyms,
                Antonyms = antonyms.Select(w => w.Replace('_', ' ')).ToList()
            });
        }

        return results;
    }

    /// <summary>
    /// Any other part of speech shows as "unknown".
    /// </summary>
    private static string FormatPos(PartOfSpeech pos) => pos switch
    {
        PartOfSpeech.Noun => "noun",
        PartOfSpeech.Verb => "verb",
        PartOfSpeech.Adjective => "adj",
        PartOfSpeech.Adverb => "adv",
        _ => "unknown"
    };
}
