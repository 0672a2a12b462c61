using System.Collections.ObjectModel;

namespace TorreTix.Core.Models;

/// <summary>One sense of a word found in the thesaurus.</summary>
public class ThesaurusResult
{
    public string Word { get; init; } = string.Empty;

    /// <summary>"noun", "verb", "adj" or "adv".</summary>
    public string PartOfSpeech { get; init; } = string.Empty;

    public string Definition { get; init; } = string.Empty;

    public IReadOnlyList<string> Synonyms { get; init; } = [];

    public IReadOnlyList<string> Antonyms { get; init; } = [];
}

/// <summary>A thesaurus sense as the thesaurus view shows it.</summary>
public class ThesaurusResultGroup
{
    public string PartOfSpeech { get; init; } = string.Empty;

    public string Definition { get; init; } = string.Empty;

    /// <summary>
    /// ObservableCollection, so a bound list updates when words are added or removed.
    /// </summary>
    public ObservableCollection<string> Synonyms { get; init; } = [];

    public ObservableCollection<string> Antonyms { get; init; } = [];
}

/// <summary>A numbered thesaurus sense as the editor side panel shows it.</summary>
public class ThesaurusSenseGroup
{
    public int SenseNumber { get; init; }

    public string PartOfSpeech { get; init; } = string.Empty;

    public string Definition { get; init; } = string.Empty;

    public IReadOnlyList<string> Synonyms { get; init; } = [];

    public IReadOnlyList<string> Antonyms { get; init; } = [];
}

/// <summary>A word returned by the Datamuse word finder.</summary>
public class DatamuseWordItem
{
    public string Word { get; init; } = string.Empty;

    public int Score { get; init; }

    public string Definition { get; init; } = string.Empty;
}
