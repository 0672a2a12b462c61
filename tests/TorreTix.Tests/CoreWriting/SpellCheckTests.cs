/*
 * Checks HunspellSpellCheckService against the en_US dictionary in the source tree. Covered are
 * offsets and suggestions, words it skips, behaviour without a dictionary, and session-only
 * ignores. Personal dictionary words are saved under a temporary app data home. The tests run in
 * the AppDataFolder collection because they share that location.
 */
using TorreTix.Core.Services;
using TorreTix.Tests.Data;

namespace TorreTix.Tests.CoreWriting;

[Collection(nameof(AppDataFolder))]
public class SpellCheckTests
{
    /// <summary>The en_US dictionary the program ships, found by walking up to the repository root.</summary>
    internal static string DictionaryDirectory { get; } = FindDictionaries();

    /// <summary>
    /// Walks up from the test output directory until a src/TorreTix.UI/Dictionaries folder
    /// containing en_US.dic is found.
    /// </summary>
    private static string FindDictionaries()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "src", "TorreTix.UI", "Dictionaries");
            if (File.Exists(Path.Combine(candidate, "en_US.dic")))
                return candidate;
        }
        throw new DirectoryNotFoundException("src/TorreTix.UI/Dictionaries not found above the test output");
    }

    /// <summary>
    /// Each call builds a new service, so ignored words from another instance do not carry over.
    /// </summary>
    private static HunspellSpellCheckService Loaded()
    {
        var service = new HunspellSpellCheckService();
        service.Initialize(DictionaryDirectory);
        return service;
    }

    [Fact]
    public void CheckText_ReportsMisspelledWordsWithOffsetsAndSuggestions()
    {
        var service = Loaded();

        var issues = service.CheckText("Ths is a tset of recieve.");

        // Offsets count from the start of the text: 0, 9 and 17.
        Assert.Equal([("Ths", 0), ("tset", 9), ("recieve", 17)], issues.Select(i => (i.Word, i.Offset)));
        Assert.Contains("receive", issues[2].Suggestions);
        Assert.Contains("receive", service.GetSuggestions("recieve"));
        Assert.True(service.IsCorrect("receive"));
    }

    [Fact]
    public void CheckText_SkipsShortAcronymsAndSingleLetters()
    {
        // An all-caps acronym and a single letter are not flagged.
        Assert.Empty(Loaded().CheckText("NASA sent x to Mars in 2024."));
    }

    [Fact]
    public void WithoutDictionary_NothingIsFlagged()
    {
        var service = new HunspellSpellCheckService();
        // The temp directory has no en_US.dic, so the service stays uninitialized and accepts
        // every word.
        service.Initialize(Path.GetTempPath());

        Assert.False(service.IsInitialized);
        Assert.Empty(service.CheckText("Ths is wrng"));
        Assert.True(service.IsCorrect("wrng"));
    }

    [Fact]
    public void IgnoreWord_HoldsForThisSessionOnly()
    {
        var service = Loaded();
        service.IgnoreWord("Zorblax");

        // The ignore also holds for the lowercase form.
        Assert.Empty(service.CheckText("zorblax"));
        // A second instance loaded afresh still flags the word, so the ignore is not saved.
        Assert.Single(Loaded().CheckText("zorblax"));
    }

    [Fact]
    public void PersonalDictionary_IsSavedAndLoadedByTheNextSession()
    {
        // TempAppData points the app data home at a temporary folder, where custom.dic is written.
        using var appData = new TempAppData();
        Loaded().AddToPersonalDictionary(" Zorblax ");

        // The word is stored with its surrounding spaces trimmed.
        Assert.Contains("Zorblax", File.ReadAllLines(Path.Combine(appData.Home, "TorreTix", "custom.dic")));
        // A new instance reads custom.dic and accepts the lowercase form.
        Assert.Empty(Loaded().CheckText("A zorblax."));
    }

    [Fact]
    public void QuotedWords_AreCheckedWithoutTheirQuotes()
    {
        var issue = Assert.Single(Loaded().CheckText("She said 'hello' and 'wrold', don't."));

        // The offset 22 points at the "w" inside the quotes. "hello" is accepted once its quotes
        // are stripped.
        Assert.Equal(("wrold", 22), (issue.Word, issue.Offset));
    }
}
