/*
 * Tests WordNet thesaurus lookups against the WordNet data installed in a fixed system folder, and
 * bulk spintax generation from thesaurus results. The real service is loaded once, lazily, and
 * shared by the tests that use it. Tests that need exact, repeatable synonyms use a small
 * in-memory thesaurus instead.
 */
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Core.Services;

namespace TorreTix.Tests.CoreWriting;

public class ThesaurusTests
{
    // Debian's wordnet-base (installed by .ci/run).
    private const string WordNetDirectory = "/usr/share/wordnet";

    /// <summary>
    /// Lazy reads the data only when a test first needs it, and then only once. Tests that use the
    /// in-memory thesaurus never touch the files.
    /// </summary>
    private static readonly Lazy<WordNetThesaurusService> WordNet = new(() =>
    {
        var service = new WordNetThesaurusService();
        service.Load(WordNetDirectory);
        return service;
    });

    [Fact]
    public void Lookup_GivesSensesWithSynonymsDefinitionsAndAntonyms()
    {
        // The padded, capitalised word still finds senses. Each result reports the word exactly as
        // it was asked.
        var results = WordNet.Value.Lookup(" Happy ");

        Assert.All(results, r => Assert.Equal(" Happy ", r.Word));
        Assert.Contains(results, r => r.PartOfSpeech == "adj" && r.Antonyms.Contains("unhappy") && r.Definition.Length > 0);
        Assert.Contains(results, r => r.Synonyms.Contains("glad"));

        var car = WordNet.Value.Lookup("car");
        // The word being looked up is left out of its own synonyms.
        Assert.Contains(car, r => r.PartOfSpeech == "noun" && r.Synonyms.Contains("automobile") && !r.Synonyms.Contains("car"));
        // A synonym made of two words keeps its space.
        Assert.Contains(WordNet.Value.Lookup("sorbet"), r => r.Synonyms.Contains("water ice"));
    }

    [Fact]
    public void Lookup_BeforeLoadingOrFromAMissingFolder_FindsNothing()
    {
        var service = new WordNetThesaurusService();
        // A folder that does not exist leaves the service unloaded, and lookups return nothing
        // rather than failing.
        service.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

        Assert.False(service.IsLoaded);
        Assert.Empty(service.Lookup("happy"));
    }

    [Fact]
    public void Spintaxify_WithWordNet_TurnsWordsIntoSpinGroups()
    {
        // With at most two synonyms per word, each word becomes {word|a|b}, and the full stop
        // stays outside the groups.
        var result = new BulkSpintaxifyService(WordNet.Value).Spintaxify("happy car.", 2);

        Assert.Matches(@"^\{happy\|[^|{}]+\|[^|{}]+\} \{car\|[^|{}]+\|[^|{}]+\}\.$", result);
    }

    private sealed class FixedThesaurus(bool loaded) : IThesaurusService
    {
        public bool IsLoaded => loaded;
        public void Load(string dataDirectory) { }
        /// <summary>
        /// Two senses whose synonyms overlap, one of them differing from "big" only in case.
        /// </summary>
        public IReadOnlyList<ThesaurusResult> Lookup(string word) => word == "big"
            ? [new() { Synonyms = ["Big", "large", "huge"] }, new() { Synonyms = ["large", "vast", "great"] }]
            : [];
    }

    [Fact]
    public void Spintaxify_SkipsTheWordItselfAndRepeats_CapsSynonyms_KeepsOtherText()
    {
        var service = new BulkSpintaxifyService(new FixedThesaurus(true));

        // "Big" is dropped as the word itself, ignoring case, and the repeated "large" appears
        // once. The number, the punctuation and words with no synonyms stay as they are.
        Assert.Equal("A {big|large|huge|vast} dog, 42!", service.Spintaxify("A big dog, 42!"));
        // A cap of 1 keeps only the first synonym.
        Assert.Equal("{big|large}", service.Spintaxify("big", 1));
        // With an unloaded thesaurus the text is returned unchanged.
        Assert.Equal("A big dog", new BulkSpintaxifyService(new FixedThesaurus(false)).Spintaxify("A big dog"));
    }
}
