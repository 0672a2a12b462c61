/*
 * Checks the core writing services on small literal inputs with exact expected outputs:
 * readability scoring, find and replace, snippet expansion, wiki-link backlinks, BibTeX parsing
 * with citation rendering, and Scriban document templates. Each class creates its service directly
 * or calls static members. The snippet and backlink tests pass small in-memory implementations of
 * the lookup interfaces, so no storage or index is involved. Because every expected value is
 * spelled out, a change to counting, matching or formatting rules shows up as a precise mismatch.
 */
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Core.Services;

namespace TorreTix.Tests.CoreWriting;

public class ReadabilityTests
{
    [Fact]
    public void Calculate_ScoresEasyText()
    {
        // Nine one-syllable words in two sentences give an average of 4.5 words per sentence. The
        // standard Flesch formulas would give about 117.7 for reading ease and about -2.0 for
        // grade, so the expected 100 and 0 show that both scores are held inside their ranges.
        var score = new ReadabilityService().Calculate("The cat sat on the mat. The dog ran.");

        // With no blank line the whole text is a single paragraph.
        Assert.Equal((2, 1, 9, 4.5, 100.0, 0.0), (score.SentenceCount, score.ParagraphCount, score.SyllableCount,
            score.AverageSentenceLength, score.FleschReadingEase, score.FleschKincaidGrade));
        // The easiest level comes with an empty recommendation rather than advice.
        Assert.Equal(("Very Easy", ""), (score.ReadabilityLevel, score.Recommendation));
    }

    [Fact]
    public void Calculate_AdvisesOnHardText_AndGivesNAForEmptyText()
    {
        var service = new ReadabilityService();

        // Each of the six words has three or more syllables, so all six count as complex and the
        // sentence is long.
        var hard = service.Calculate("Organizational interdependencies necessitate comprehensive institutional reconfiguration.");

        Assert.Equal("Very Difficult", hard.ReadabilityLevel);
        Assert.StartsWith("Significantly simplify", hard.Recommendation);
        Assert.Equal(6, hard.ComplexWordCount);
        // Text made only of spaces and line breaks has no words to score, so the level is reported
        // as "N/A".
        Assert.Equal("N/A", service.Calculate(" \n ").ReadabilityLevel);
    }

    [Fact]
    public void Counters_HandlePunctuationRunsSilentEAndParagraphBreaks()
    {
        // A run such as "..." or "?!" ends one sentence, so two runs give two sentences.
        Assert.Equal(2, ReadabilityService.CountSentences("Wait... what?!"));
        // The apostrophe keeps "don't" as a single word.
        Assert.Equal(3, ReadabilityService.CountWords("don't stop now"));
        // The silent final e of "cake" adds no syllable. The counter's rules give four syllables
        // for "readability".
        Assert.Equal((1, 4), (ReadabilityService.CountWordSyllables("cake"), ReadabilityService.CountWordSyllables("readability")));
        // A blank line separates paragraphs whether lines end in \n or in \r\n.
        Assert.Equal(3, ReadabilityService.CountParagraphs("a\n\nb\r\n\r\nc"));
    }
}

public class FindReplaceTests
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so no test sees another test's
    /// service.
    /// </summary>
    private readonly FindReplaceService _service = new();

    [Fact]
    public void FindAll_AndReplaceAll_HonourCaseAndWholeWord()
    {
        const string text = "Cat cat CAT category";

        // Matching ignores case by default, so all three spellings match at offsets 0, 4 and 8.
        // WholeWord leaves out the "cat" inside "category".
        var matches = _service.FindAll(text, new FindReplaceOptions { SearchText = "cat", WholeWord = true });

        Assert.Equal([0, 4, 8], matches.Select(m => m.StartOffset));
        // With MatchCase set, only the lower-case "cat" at offset 4 is replaced.
        Assert.Equal("Cat dog CAT category",
            _service.ReplaceAll(text, new FindReplaceOptions { SearchText = "cat", ReplaceText = "dog", MatchCase = true, WholeWord = true }));
        // Without WholeWord the prefix of "category" is replaced too, which gives "dogegory".
        Assert.Equal("dog dog dog dogegory", _service.ReplaceAll(text, new FindReplaceOptions { SearchText = "cat", ReplaceText = "dog" }));
    }

    [Fact]
    public void FindNextAndPrevious_WrapAroundTheText()
    {
        var options = new FindReplaceOptions { SearchText = "a" };

        // Searching forward from offset 1 skips the match at 0 and finds the one at 2.
        Assert.Equal(2, _service.FindNext("a a a", options, 1)!.StartOffset);
        // Offset 5 is the end of the text and lies past the last match at 4, so the search wraps
        // to the start and finds 0.
        Assert.Equal(0, _service.FindNext("a a a", options, 5)!.StartOffset);
        // Searching backward from 0 wraps to the last match, at 4.
        Assert.Equal(4, _service.FindPrevious("a a a", options, 0)!.StartOffset);
        // Text with no match gives null, even after wrapping.
        Assert.Null(_service.FindNext("b", options, 0));
    }

    [Fact]
    public void ReplaceNext_ReplacesOneMatchAndWraps()
    {
        var options = new FindReplaceOptions { SearchText = "x", ReplaceText = "yy" };

        // From offset 1, only the x at 2 becomes "yy". The returned offset 4 is where the
        // replacement ends (2 + 2).
        Assert.Equal(new FindReplaceResult("x yy x", 4), _service.ReplaceNext("x x x", options, 1));
        // No x lies at or after offset 2, so the search wraps to the x at 0. The offset is then 0
        // + 2.
        Assert.Equal(new FindReplaceResult("yy b", 2), _service.ReplaceNext("x b", options, 2));
    }

    [Fact]
    public void RegexMode_UsesGroups_LiteralModeKeepsDollars_BadPatternsChangeNothing()
    {
        // In regex mode, $1 and $2 in the replacement refer to the captured groups, so the two
        // names swap.
        Assert.Equal("Smith, John", _service.ReplaceAll("John Smith",
            new FindReplaceOptions { SearchText = @"(\w+) (\w+)", ReplaceText = "$2, $1", UseRegex = true }));
        // In literal mode the replacement is inserted as written, and "$1" stays "$1".
        Assert.Equal("costs $1", _service.ReplaceAll("costs N", new FindReplaceOptions { SearchText = "N", ReplaceText = "$1" }));

        // An unbalanced "(" is not a valid pattern. None of the three calls throws: they find
        // nothing, change nothing or return null.
        var bad = new FindReplaceOptions { SearchText = "(", ReplaceText = "z", UseRegex = true };
        Assert.Empty(_service.FindAll("a(b", bad));
        Assert.Equal("a(b", _service.ReplaceAll("a(b", bad));
        Assert.Null(_service.ReplaceNext("a(b", bad, 0));
    }
}

public class SnippetExpansionTests
{
    /// <summary>
    /// Records every trigger it is asked about and knows only "sig", whose body holds a {{year}}
    /// placeholder.
    /// </summary>
    private sealed class Snippets : ISnippetSource
    {
        public List<string> Asked { get; } = [];

        public Task<SnippetLookupResult?> LookupAsync(string trigger)
        {
            Asked.Add(trigger);
            return Task.FromResult(trigger == "sig" ? new SnippetLookupResult(1, "Regards, {{year}}") : null);
        }
    }

    [Fact]
    public async Task TryExpandAsync_ExpandsTheFoundSnippetsBody()
    {
        var source = new Snippets();
        var service = new SnippetExpansionService();

        // The body comes back with its placeholders resolved against the current time.
        Assert.Equal($"Regards, {DateTime.Now.Year}", await service.TryExpandAsync("sig", source));
        Assert.Null(await service.TryExpandAsync("nope", source));
        // An empty trigger returns null without asking the source, which the recorded list below
        // confirms.
        Assert.Null(await service.TryExpandAsync("", source));
        Assert.Equal(["sig", "nope"], source.Asked);
        // A null source is refused with ArgumentNullException, even for a trigger that would
        // otherwise expand.
        await Assert.ThrowsAsync<ArgumentNullException>(() => service.TryExpandAsync("sig", null!));
    }

    [Fact]
    public void Resolve_ExpandsKnownPlaceholdersWithFormats_AndLeavesUnknownOnes()
    {
        // A fixed clock makes every date and time placeholder predictable.
        var now = new DateTime(2026, 3, 4, 5, 6, 7);

        // {{now}} gives date and time, placeholder names ignore case ({{TODAY}}), a format after a
        // colon is applied ({{year:yy}} gives 26), {{cursor}} becomes the cursor marker, and the
        // unknown {{who}} is left untouched.
        Assert.Equal("2026-03-04 05:06|2026-03-04|2026-03-04|05:06|26|" + SnippetExpansionService.CursorMarker + "{{who}}",
            SnippetExpansionService.Resolve("{{now}}|{{TODAY}}|{{date}}|{{time}}|{{year:yy}}|{{cursor}}{{who}}", now));
        // A null template resolves to an empty string.
        Assert.Equal("", SnippetExpansionService.Resolve(null, now));
    }
}

public class BacklinkTests
{
    /// <summary>
    /// Finds a path only for workspace 3, and only when the path's file name equals the requested
    /// name exactly, as in "Note A.md".
    /// </summary>
    private sealed class Index(params string[] paths) : IDocumentIndexLookup
    {
        public Task<string?> FindRelativePathByFileNameAsync(int workspaceId, string fileName) =>
            Task.FromResult(paths.FirstOrDefault(p => workspaceId == 3 && Path.GetFileName(p) == fileName));
    }

    [Fact]
    public void ProcessFile_RecordsEachWikiLinkWithAliasAndOffset()
    {
        // The offset is the position of the opening brackets: "See " is 4 characters long, and 4 +
        // "[[Note A]]" (10) + " and " (5) gives 19. A blank target and a target containing a line
        // break are not recorded.
        var update = BacklinkService.ProcessFile("See [[Note A]] and [[b.md|Bee]]. Not [[ ]] or [[a\nb]].", 7, "docs/x.md");

        Assert.Equal(2, update.LinkCount);
        // Without a "|" alias, the display text is the target title.
        Assert.Equal([("Note A", "Note A", 4), ("b.md", "Bee", 19)],
            update.Links.Select(l => (l.TargetTitle, l.DisplayText, l.SourceOffset)));
        // Processing a file only records links. Target paths stay null until they are resolved
        // separately.
        Assert.All(update.Links, l => Assert.Equal((7, "docs/x.md", (string?)null), (l.WorkspaceId, l.SourceFilePath, l.TargetFilePath)));
        Assert.Empty(BacklinkService.ProcessFile("no links", 7, "x.md").Links);
    }

    [Fact]
    public async Task ResolveTitleToPath_TriesTheNameThenMdThenTxt()
    {
        var index = new Index("notes/Note A.md", "b.md", "misc/c.txt");

        // The folder part of the title is dropped and ".md" is added, so "Note A.md" matches
        // "notes/Note A.md".
        Assert.Equal("notes/Note A.md", await BacklinkService.ResolveTitleToPathAsync(3, "other/Note A", index));
        // The title is trimmed, and a name that already carries its extension matches as it is.
        Assert.Equal("b.md", await BacklinkService.ResolveTitleToPathAsync(3, " b.md ", index));
        // "c" and "c.md" find nothing, so the ".txt" name is tried last and matches.
        Assert.Equal("misc/c.txt", await BacklinkService.ResolveTitleToPathAsync(3, "c", index));
        Assert.Null(await BacklinkService.ResolveTitleToPathAsync(3, "missing", index));
        // A blank title resolves to null.
        Assert.Null(await BacklinkService.ResolveTitleToPathAsync(3, " ", index));
    }
}

public class BibliographyTests
{
    private const string Source = """
        % my references
        @string{jn = "Journal"}
        @Article{smith2020,
          Author = "Smith, J.",
          title  = {On {Nested} Things},
          journal = {J. Stuff}, year = 2020, doi = {10.1/x}
        }
        stray text
        @book{, title = {No key}}
        @book{doe,
          author = {Doe,
                    A},
          title = {Book}, publisher = {Pub}, year = {2019}}
        """;

    [Fact]
    public void Parse_ReadsEntriesSkippingCommentsControlBlocksAndKeylessEntries_AndSerializeRoundTrips()
    {
        var entries = BibTexParser.Parse(Source);

        // Entry types are lower-cased. The @string block and the entry with no key produce no
        // entries.
        Assert.Equal([("article", "smith2020"), ("book", "doe")], entries.Select(e => (e.Type, e.Key)));
        // Field names are looked up regardless of case, inner braces stay in the value, and the
        // bare 2020 is read as text.
        Assert.Equal(("Smith, J.", "On {Nested} Things", "2020"),
            (entries[0].Fields["author"], entries[0].Fields["title"], entries[0].Fields["YEAR"]));
        // The line break and indentation inside the author value become a single space.
        Assert.Equal("Doe, A", entries[1].Fields["author"]);

        // Serializing and then parsing again must give the same types, keys and fields. Fields are
        // sorted by name before comparing, so their order does not matter.
        var again = BibTexParser.Parse(BibTexParser.Serialize(entries));
        Assert.Equal(entries.Select(e => (e.Type, e.Key, string.Join(";", e.Fields.OrderBy(f => f.Key)))),
            again.Select(e => (e.Type, e.Key, string.Join(";", e.Fields.OrderBy(f => f.Key)))));
    }

    [Fact]
    public void Render_NumbersCitationsInOrderAndAppendsTheBibliography()
    {
        var entries = BibTexParser.Parse(Source);

        // Keys are numbered in order of first use: doe is 1 and smith2020 is 2. One bracket can
        // hold several keys, matched regardless of case. An unknown key becomes [?].
        var result = CitationRenderingService.Render("A [@doe] and [@smith2020; @DOE] or [@nobody].", entries);

        // Line endings are normalised so the comparison is the same on every platform. A book is
        // written as author, italic title, publisher and year; an article as author, quoted title,
        // italic journal, year and DOI.
        Assert.Equal("A [^1] and [^2][^1] or [?].\n\n## Bibliography\n\n[^1]: Doe, A. *Book*. Pub, 2019.\n"
            + "[^2]: Smith, J. \"On {Nested} Things\". *J. Stuff*, 2020. 10.1/x.\n",
            result.MarkdownWithFootnotes.ReplaceLineEndings("\n"));
        // Each cited entry is listed once, in footnote-number order.
        Assert.Equal(["doe", "smith2020"], result.CitationsUsed.Select(c => c.Entry.Key));
        // Text without citations comes back unchanged, with no bibliography appended.
        Assert.Equal("No citations.", CitationRenderingService.Render("No citations.", entries).MarkdownWithFootnotes);
    }

    [Fact]
    public void FormatEntry_WritesOnlineEntriesWithUrlAndAccessYear()
    {
        var entry = new BibEntry("misc", "w", new() { ["title"] = "Page", ["url"] = "https://example.org", ["year"] = "2024" });

        // An entry with a URL and no author is written as the quoted title, the URL, and the year
        // as the access year.
        Assert.Equal("\"Page\". https://example.org (accessed 2024).", CitationRenderingService.FormatEntry(entry));
    }
}

public class DocumentTemplateTests
{
    [Fact]
    public void TemplateService_ListsItsTemplatesByCategory_AndRendersScribanVariables()
    {
        var service = new DocumentTemplateService();

        // The five built-in templates each match the content returned for their category. Custom
        // has no built-in content.
        Assert.Equal(5, service.GetBuiltInTemplates().Count);
        Assert.All(service.GetBuiltInTemplates(), t => Assert.Equal(t.Content, service.GetTemplateContent(t.Category)));
        Assert.Equal("", service.GetTemplateContent(DocumentTemplateCategory.Custom));

        // Values come from the dictionary, and the array.size pipe counts the two items.
        Assert.Equal("Dear Ann, 2 items",
            service.RenderTemplate("Dear {{ name }}, {{ items | array.size }} items",
                new Dictionary<string, object> { ["name"] = "Ann", ["items"] = new[] { 1, 2 } }));
    }

    [Fact]
    public void BrokenTemplates_FailValidation_AndRenderUnchanged()
    {
        var service = new DocumentTemplateService();

        // A template that does not parse fails validation and renders as its own source text,
        // without throwing.
        Assert.False(service.ValidateTemplate("{{ if }}"));
        Assert.Equal("{{ if }}", service.RenderTemplate("{{ if }}", new Dictionary<string, object>()));
        Assert.True(service.ValidateTemplate(service.GetTemplateContent(DocumentTemplateCategory.BlogPost)));
    }
}
