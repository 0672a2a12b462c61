using TorreTix.Spintax;
using TorreTix.Spintax.Parser;
using TorreTix.Spintax.Validation;

namespace TorreTix.Tests.Spintax;

/// <summary>The parser, generator, validator and normalizer rules the Spintax jobs rest on.</summary>
public class SpintaxRuleTests
{
    private readonly SpintaxEngine _engine = new();

    /// <summary>
    /// Each row is a small text that raises one diagnostic code. Only that code has to be present,
    /// so other diagnostics on the same text do not fail the row.
    /// </summary>
    [Theory]
    [InlineData("{a|b", "E001")]
    [InlineData(@"\q", "E006")]
    [InlineData(@"a\", "E012")]
    [InlineData("{a|b}{c|d}", "W010")]
    [InlineData("a\u200Bb", "W014")]
    [InlineData("\uFF5Ba|b\uFF5D", "W015")]
    [InlineData("{a|a}", "W002")]
    [InlineData("{a|}", "W003")]
    [InlineData("{10%a|20%b}", "W004")]
    [InlineData("{0%a|100%b}", "E009")]
    [InlineData("{a|b|c|d|e|f|gggggggggggggggggggggggggggggggggggggggg}", "W006")]
    [InlineData("{a.|b}", "W007")]
    [InlineData("{A|b}", "W008")]
    [InlineData("{ a|b}", "W009")]
    [InlineData("{a cat|dog}", "W012")]
    [InlineData("{{{{{{{a}}}}}}}", "W005")]
    [InlineData("{{{{{{{{{{{{a}}}}}}}}}}}}", "E011")]
    [InlineData("%%", "E005")]
    [InlineData("%a b%", "E008")]
    [InlineData("{if:x>a|b}", "E010")]
    public void Validate_FlagsEachRule(string text, string code)
    {
        Assert.Contains(code, _engine.Validate(text).Select(d => d.Code));
    }

    [Fact]
    public void Escapes_AreLiteralAndValid()
    {
        // Escaped brace, pipe and percent come out as the bare characters, and the validator
        // reports nothing for them.
        Assert.Equal("{a|b} 100%", _engine.Generate(@"\{a\|b\} 100\%"));
        Assert.Empty(_engine.Validate(@"\{a\|b\} 100\%"));
    }

    [Fact]
    public void Parse_NestingBeyondHardLimit_ThrowsWithLocation()
    {
        var ex = Assert.Throws<SpintaxParseException>(() => _engine.Parse(new string('{', 65)));
        Assert.Equal((1, 65), (ex.Line, ex.Column));
    }

    [Fact]
    public void Weights_UnweightedShareTheRest_ZeroTotalFallsBackToEven()
    {
        // The fixed seed keeps the draws repeatable. 100% on a leaves b a share of 0, so every
        // draw is a. When every weight is zero the pick is even, so 30 draws show both options.
        var rng = new Random(3);
        Assert.All(Enumerable.Range(0, 30).Select(_ => _engine.Generate("{100%a|b}", rng)), s => Assert.Equal("a", s));
        Assert.Equal(2, Enumerable.Range(0, 30).Select(_ => _engine.Generate("{0%a|0%b}", rng)).Distinct().Count());
    }

    [Fact]
    public void Sequential_NestedGroupOptionsAddUp()
    {
        // Sequential indexes count leaves. The outer group's one plain option plus the inner
        // group's two give 3 variants, in order a, b, c.
        Assert.Equal(new[] { "a", "b", "c" }, Enumerable.Range(0, 3).Select(i => _engine.GenerateSequential("{a|{b|c}}", i)));
    }

    [Fact]
    public void WeightNormalizer_RoundingRestGoesToLargestOption()
    {
        // Three equal weights scale to 33 each, which totals 99. The missing 1 goes to an option
        // with the largest share, here the first of three ties.
        Assert.Equal("{34%a|33%b|33%c}", WeightNormalizer.Normalize("{1%a|1%b|1%c}").Text);
    }

    [Theory]
    [InlineData("{60%a|40%b}")]      // already 100
    [InlineData("{50%a|b}")]         // an unweighted option
    [InlineData("{10%a}")]           // a single option
    [InlineData("{if:x=1>10%a|b}")]  // a conditional
    [InlineData(@"\{10%a|20%b}")]    // an escaped brace
    public void WeightNormalizer_LeavesOtherGroupsAlone(string text)
    {
        // A count of zero means no group was rewritten and the text is returned unchanged.
        Assert.Equal(new WeightNormalizer.NormalizationResult(text, 0), WeightNormalizer.Normalize(text));
    }

    // ---- slips mended ----

    [Fact]
    public void TopLevelPipeOrStrayBrace_KeepsTheRestOfTheText()
    {
        // A pipe outside any group and a stray closing brace stay literal, and the text after them
        // is still generated.
        Assert.Equal("Hello | world", _engine.Generate("Hello | world"));
        Assert.Equal("a } b c", _engine.Generate("a } b {c|c}"));
    }

    [Fact]
    public void Validate_NestedGroupsAndVariables_AreNotFalseDuplicates()
    {
        // Options that share text before a nested group, or that hold only variables, do not count
        // as duplicates.
        Assert.Empty(_engine.Validate("{a {b|c}|a {d|e}}"));
        Assert.Empty(_engine.Validate("{%name%|%foo%}"));
    }

    [Fact]
    public void Validate_UndefinedVariableInGroup_ReportedOnce()
    {
        // Known names match ignoring case, so %Name% is known. %other% and %city% are each
        // reported once, at columns 9 and 18 (1-based).
        var diags = new SpintaxEngine(knownVariables: new[] { "name" }).Validate("{%Name%|%other%} %city%");

        Assert.Equal(new[] { 9, 18 }, diags.Where(d => d.Code == "W011").Select(d => d.Column));
    }

    [Fact]
    public void Conditional_CountsOnlyTheBranchItTakes()
    {
        var doc = _engine.Parse("{if:x=1>{a|b}|no} tail");

        // Without x the conditional takes its else branch, so the count is 1 rather than the 2 of
        // the group in the then branch.
        Assert.Equal(1, (int)_engine.GetVariantCount(doc));
        Assert.Equal(new[] { "no tail" }, _engine.GenerateAll(doc));
        Assert.Equal(new[] { "a tail", "b tail" }, _engine.GenerateAll(doc, variables: new() { ["x"] = "1" }));
    }

    [Fact]
    public void CallersDictionary_IsLookedUpIgnoringCase()
    {
        // The dictionary keys are lowercase while the text writes Name and Tier. Both random and
        // sequential generation must still find them.
        var vars = new Dictionary<string, string> { ["name"] = "Ann", ["tier"] = "gold" };
        const string text = "Hi %Name%, {if:Tier=gold>VIP|guest}";

        Assert.Equal("Hi Ann, VIP", _engine.Generate(text, variables: vars));
        Assert.Equal("Hi Ann, VIP", _engine.GenerateSequential(text, 0, vars));
    }
}
