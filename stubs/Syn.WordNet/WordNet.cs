// Stand-in for the Syn.WordNet package (not served), written from TorreTix's callers (WordNetThesaurusService).
// Reads the WordNet 3.0 database files of a directory: index.{noun,verb,adj,adv} map each lemma to the byte
// offsets of its synsets in data.*, whose lines hold the synset's words, pointers and gloss.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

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

public sealed partial class SynSet
{
    private readonly WordNetEngine _engine;
    private readonly List<(SynSetRelation Relation, PartOfSpeech Pos, long Offset)> _pointers;

    internal SynSet(WordNetEngine engine, PartOfSpeech partOfSpeech, long offset, string line)
    {
        _engine = engine;
        PartOfSpeech = partOfSpeech;
        Offset = offset;

        // offset lex_filenum ss_type w_cnt(hex) [word lex_id]... p_cnt [symbol offset pos source/target]... | gloss
        var bar = line.IndexOf('|');
        Gloss = bar >= 0 ? line[(bar + 1)..].Trim() : null;
        var fields = (bar >= 0 ? line[..bar] : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);

        int wordCount = int.Parse(fields[3], NumberStyles.HexNumber);
        var words = new List<string>(wordCount);
        for (int i = 0; i < wordCount; i++)
            words.Add(AdjectiveMarker().Replace(fields[4 + 2 * i], ""));
        Words = words;

        int p = 4 + 2 * wordCount;
        int pointerCount = int.Parse(fields[p], CultureInfo.InvariantCulture);
        _pointers = [];
        for (int i = 0; i < pointerCount; i++)
        {
            var symbol = fields[p + 1 + 4 * i];
            // Antonymy is a lexical pointer (source/target word numbers not 0000): it is followed all the same.
            if (symbol == "!")
                _pointers.Add((SynSetRelation.Antonym, WordNetEngine.ParsePos(fields[p + 3 + 4 * i]),
                    long.Parse(fields[p + 2 + 4 * i], CultureInfo.InvariantCulture)));
        }
    }

    internal long Offset { get; }

    /// <summary>The synset's words as the database spells them (underscores for spaces).</summary>
    public IEnumerable<string> Words { get; }

    public PartOfSpeech PartOfSpeech { get; }

    public string? Gloss { get; }

    public IEnumerable<SynSet> GetRelatedSynSets(SynSetRelation relation, bool recursive)
    {
        var seen = new HashSet<(PartOfSpeech, long)> { (PartOfSpeech, Offset) };
        var result = new List<SynSet>();
        var pending = new Queue<SynSet>([this]);
        while (pending.Count > 0)
        {
            foreach (var (rel, pos, offset) in pending.Dequeue()._pointers)
            {
                if (rel != relation || !seen.Add((pos, offset)))
                    continue;
                var related = _engine.GetSynSet(pos, offset);
                result.Add(related);
                if (recursive)
                    pending.Enqueue(related);
            }
        }
        return result;
    }

    // Adjectives may carry a syntactic marker: good(a), galore(ip), ...
    [GeneratedRegex(@"\((a|p|ip)\)$")]
    private static partial Regex AdjectiveMarker();
}

public sealed class WordNetEngine
{
    private static readonly (PartOfSpeech Pos, string Suffix)[] Files =
        [(PartOfSpeech.Noun, "noun"), (PartOfSpeech.Verb, "verb"), (PartOfSpeech.Adjective, "adj"), (PartOfSpeech.Adverb, "adv")];

    private readonly Dictionary<PartOfSpeech, Dictionary<string, string>> _index = [];
    private readonly Dictionary<PartOfSpeech, string> _dataFiles = [];
    private readonly Dictionary<(PartOfSpeech, long), SynSet> _synSets = [];
    private readonly object _lock = new();

    public bool IsLoaded { get; private set; }

    public void LoadFromDirectory(string directory)
    {
        foreach (var (pos, suffix) in Files)
        {
            var indexPath = Path.Combine(directory, "index." + suffix);
            var dataPath = Path.Combine(directory, "data." + suffix);
            if (!File.Exists(indexPath) || !File.Exists(dataPath))
                throw new FileNotFoundException($"WordNet files index.{suffix} and data.{suffix} are needed in {directory}.");

            // Lines are kept whole and read when a lemma is looked up.
            var lemmas = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var line in File.ReadLines(indexPath, Encoding.Latin1))
            {
                if (!line.StartsWith(' ')) // licence header lines start with spaces
                    lemmas[line[..line.IndexOf(' ')]] = line;
            }
            _index[pos] = lemmas;
            _dataFiles[pos] = dataPath;
        }
        IsLoaded = true;
    }

    /// <summary>The synsets holding the word, nouns first, then verbs, adjectives, adverbs; most frequent sense first.</summary>
    public IEnumerable<SynSet> GetSynSets(string word)
    {
        if (!IsLoaded)
            throw new InvalidOperationException("WordNet is not loaded.");
        var lemma = word.Trim().ToLowerInvariant().Replace(' ', '_');
        var result = new List<SynSet>();
        foreach (var (pos, _) in Files)
        {
            if (!_index[pos].TryGetValue(lemma, out var line))
                continue;
            // lemma pos synset_cnt p_cnt [ptr_symbol]... sense_cnt tagsense_cnt synset_offset...
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int synSetCount = int.Parse(fields[2], CultureInfo.InvariantCulture);
            foreach (var offset in fields[^synSetCount..])
                result.Add(GetSynSet(pos, long.Parse(offset, CultureInfo.InvariantCulture)));
        }
        return result;
    }

    internal SynSet GetSynSet(PartOfSpeech pos, long offset)
    {
        lock (_lock)
        {
            if (_synSets.TryGetValue((pos, offset), out var cached))
                return cached;
            using var stream = File.OpenRead(_dataFiles[pos]);
            stream.Seek(offset, SeekOrigin.Begin);
            using var reader = new StreamReader(stream, Encoding.Latin1);
            var synSet = new SynSet(this, pos, offset, reader.ReadLine() ?? "");
            _synSets[(pos, offset)] = synSet;
            return synSet;
        }
    }

    // Pointer and synset types: n, v, a (s: adjective satellite, kept in data.adj), r.
    internal static PartOfSpeech ParsePos(string type) => type switch
    {
        "n" => PartOfSpeech.Noun,
        "v" => PartOfSpeech.Verb,
        "a" or "s" => PartOfSpeech.Adjective,
        "r" => PartOfSpeech.Adverb,
        _ => throw new InvalidDataException($"Unknown WordNet part of speech '{type}'.")
    };
}
