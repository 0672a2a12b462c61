/*
 * Checks RuleBasedGrammarService, which finds issues with local rules, and LanguageToolService,
 * which posts text to a LanguageTool server faked by FakeServer. The rule tests compare offsets,
 * rule ids and severities. The LanguageTool tests inspect the form-encoded request body and check
 * how matches are mapped. They also cover the per-request size limit, the per-minute volume limit
 * and recovery after an error.
 */
using System.Net;
using TorreTix.Core.Enums;
using TorreTix.Core.Services;
using TorreTix.Tests.CoreAi;

namespace TorreTix.Tests.CoreWriting;

public class RuleBasedGrammarTests
{
    private readonly RuleBasedGrammarService _grammar = new();

    [Fact]
    public void Check_ReportsIssuesOfAllRulesSortedByOffset()
    {
        // Offsets are 0 for "this", 5 for the first "is" of the doubled pair, 19 for "it" and 22
        // for "was" in "was written".
        var issues = _grammar.Check("this is is a test. it was written by me.");

        Assert.Equal(
            [(0, GrammarRuleId.SentenceCapitalization), (5, GrammarRuleId.DoubledWord),
             (19, GrammarRuleId.SentenceCapitalization), (22, GrammarRuleId.PassiveVoice)],
            issues.Select(i => (i.Offset, i.Rule)));
        // A capitalization issue suggests the capitalized word.
        Assert.Equal("This", issues[0].Suggestion);
        // Whitespace-only text gives no issues.
        Assert.Empty(_grammar.Check("  "));
    }

    [Fact]
    public void ErrorRules_FlagHomophonesAndLowercaseAfterPunctuation()
    {
        // "then" at 15 starts a sentence after "!" and is also a homophone. The doubled word "The
        // the" at 20 matches despite the differing case.
        var issues = _grammar.Check("Their dog ran! then The the cat slept.");

        Assert.Equal(
            [(0, GrammarRuleId.Homophone), (15, GrammarRuleId.SentenceCapitalization),
             (15, GrammarRuleId.Homophone), (20, GrammarRuleId.DoubledWord)],
            issues.Select(i => (i.Offset, i.Rule)).OrderBy(i => i.Offset).ThenBy(i => i.Rule));
        Assert.All(issues, i => Assert.Equal(GrammarSeverity.Error, i.Severity));
        Assert.Contains("they're", issues.First(i => i.Rule == GrammarRuleId.Homophone).Message);
    }

    [Fact]
    public void StyleRules_FlagAdverbsAndComplexWords_ButNotAllowlistedOnes()
    {
        // "Only", "family" and "information" are not flagged even though they look like adverbs or
        // long words.
        var text = "Only the family quickly read the information about unbelievable things.";

        var issues = _grammar.Check(text);

        Assert.Equal(
            [("quickly", GrammarRuleId.Adverb), ("unbelievable", GrammarRuleId.ComplexWord)],
            issues.Select(i => (text.Substring(i.Offset, i.Length), i.Rule)));
        Assert.All(issues, i => Assert.Equal(GrammarSeverity.Info, i.Severity));
    }

    [Fact]
    public void LongSentence_FlagsMoreThanThirtyWords_IncludingUnterminatedTrailingText()
    {
        // Words(n) gives n distinct words separated by single spaces.
        static string Words(int n) => string.Join(" ", Enumerable.Range(1, n).Select(i => $"W{i}"));
        var text = Words(30) + ". " + Words(31);

        var issue = Assert.Single(_grammar.Check(text), i => i.Rule == GrammarRuleId.LongSentence);

        // The first sentence has exactly 30 words and is not flagged. The 31-word tail has no
        // terminator, and its issue starts just after the period, at the space.
        Assert.Equal(Words(30).Length + 1, issue.Offset);
        Assert.Contains("31 words", issue.Message);
    }

    [Fact]
    public void PassiveVoice_IsInfo_ForTheEditorsPassivePen()
    {
        var issue = Assert.Single(_grammar.Check("The cake was baked."));

        Assert.Equal(GrammarRuleId.PassiveVoice, issue.Rule);
        Assert.Equal(GrammarSeverity.Info, issue.Severity);
    }
}

public class LanguageToolTests
{
    /// <summary>
    /// One match at offset 5, length 3, with two replacements. Only the first becomes the
    /// suggestion.
    /// </summary>
    private const string OneMatch =
        """{"software":{"name":"LanguageTool"},"matches":[{"message":"Use 'is' with a singular subject.","shortMessage":"Agreement","offset":5,"length":3,"replacements":[{"value":"is"},{"value":"was"}],"rule":{"id":"AGREEMENT"}}]}""";

    /// <summary>The form fields of a request LanguageTool got.</summary>
    private static Dictionary<string, string> Form(string body) =>
        body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]));

    [Fact]
    public async Task CheckAsync_PostsTextAndMapsTheServersMatches()
    {
        var server = new FakeServer(_ => FakeServer.Text(OneMatch));

        var issue = Assert.Single(await new LanguageToolService(server).CheckAsync("This are a test."));

        var (request, body) = server.Requests.Single();
        Assert.Equal((HttpMethod.Post, "/v2/check"), (request.Method, request.RequestUri!.AbsolutePath));
        // The text is sent unchanged, with language set to "auto".
        Assert.Equal(("This are a test.", "auto"), (Form(body)["text"], Form(body)["language"]));
        Assert.Equal((5, 3, "is", GrammarRuleId.LanguageTool, GrammarSeverity.Error),
            (issue.Offset, issue.Length, issue.Suggestion, issue.Rule, issue.Severity));
        Assert.Equal("Use 'is' with a singular subject.", issue.Message);
    }

    [Fact]
    public async Task CheckAsync_TruncatesTo20KBAndStopsSendingPast75KBPerMinute()
    {
        var server = new FakeServer(_ => FakeServer.Text("""{"matches":[]}"""));
        var service = new LanguageToolService(server);

        // Each call sends 25,000 characters cut to 20,000. Three calls make 60,000, and a fourth
        // would pass 75,000 within the minute, so it is not sent and returns no issues.
        for (var i = 0; i < 4; i++)
            Assert.Empty(await service.CheckAsync(new string('a', 25_000)));

        Assert.Equal([20_000, 20_000, 20_000], server.Requests.Select(r => Form(r.Body)["text"].Length));
        // "a" is 1 byte and the emoji 4 bytes in UTF-8. A 3-byte limit cannot hold the emoji
        // whole, so only "a" is kept.
        Assert.Equal("a", LanguageToolService.TruncateToUtf8Limit("a\U0001F600", 3));
    }

    [Fact]
    public async Task CheckAsync_RecoversAfterANetworkError()
    {
        var calls = 0;
        // The first response is 429 Too Many Requests, and later ones succeed.
        var server = new FakeServer(_ => ++calls == 1 ? new HttpResponseMessage(HttpStatusCode.TooManyRequests) : FakeServer.Text(OneMatch));
        var service = new LanguageToolService(server);

        // The failed call returns no issues instead of throwing and marks the service unavailable
        // until a later call succeeds.
        Assert.Empty(await service.CheckAsync("This are a test."));
        Assert.False(service.IsAvailable);

        Assert.Single(await service.CheckAsync("This are a test."));
        Assert.True(service.IsAvailable);
    }
}
