// Stand-in for the Syn.WordNet package (not served), written from TorreTix's callers (WordNetThesaurusService).
// Reads the WordNet 3.0 database files (index.noun/verb/adj/adv and data.*) of a directory.
namespace Syn.WordNet;

public enum PartOfSpeech
{
    Noun,
    Verb,
    Adjective,
    Adverb
}

public enum SynSetRelation
{
    Antonym
}

public sealed class SynSet
{
    public IEnumerable<string> Words => throw new NotImplementedException();

    public PartOfSpeech PartOfSpeech => throw new NotImplementedException();

    public string? Gloss => throw new NotImplementedException();

    public IEnumerable<SynSet> GetRelatedSynSets(SynSetRelation relation, bool recursive) =>
        throw new NotImplementedException();
}

public sealed class WordNetEngine
{
    public bool IsLoaded { get; private set; }

    public void LoadFromDirectory(string directory) => throw new NotImplementedException();

    public IEnumerable<SynSet> GetSynSets(string word) => throw new NotImplementedException();
}
