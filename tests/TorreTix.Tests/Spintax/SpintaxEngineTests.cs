using System.Numerics;
using TorreTix.Spintax;
using TorreTix.Spintax.Generator;
using TorreTix.Spintax.Validation;

namespace TorreTix.Tests.Spintax;

/// <summary>One test per Spintax job, called the way the view models and services call it.</summary>
public class SpintaxEngineTests
{
    private readonly SpintaxEngine _engine = new();

    [Fact]
    public void Validate_ReportsCodesWithLineAndColumn()
    {
        var diags = _engine.Validate("Hi {a|b}\n{c} }");

        // Positions are 1-based; the error is listed before the warning even though the warning
        // comes earlier in the text.
        Assert.Equal(new[] { ("E001", 2, 5), ("W001", 2, 1) }, diags.Select(d => (d.Code, d.Line, d.Column)));
        Assert.Equal(DiagnosticSeverity.Error, diags[0].Severity);
    }

    [Fact]
    public void Generate_SpinsEveryCombinationAtRandom()
    {
        var rng = new Random(7);
        // A fixed seed makes the draw repeatable; with seed 7, 40 draws hit all four combinations.
        var seen = Enumerable.Range(0, 40).Select(_ => _engine.Generate("{Hello|Hi} {world|there}", rng)).ToHashSet();

        Assert.Equal(new HashSet<string> { "Hello world", "Hello there", "Hi world", "Hi there" }, seen);
    }

    [Fact]
    public void GenerateSequential_WalksCombinationsByIndexAndWraps()
    {
        var variants = Enumerable.Range(0, 5).Select(i => _engine.GenerateSequential("{a|b} {c|d}", i));

        // The first group varies fastest; index 4 wraps to index 0 because there are 2 × 2 = 4
        // combinations.
        Assert.Equal(new[] { "a c", "b c", "a d", "b d", "a c" }, variants);
    }

    [Fact]
    public void UniqueRandom_GivesEachVariantOnceThenNull()
    {
        var doc = _engine.Parse("{a|b}");
        var gen = new UniqueRandomGenerator(new Random(1));

        // The draw order is random, so the two results are sorted before comparing.
        Assert.Equal(new[] { "a", "b" }, new[] { gen.Generate(doc), gen.Generate(doc) }.Order());
        Assert.Null(gen.Generate(doc));

        var seen = new HashSet<string> { "a" };
        // The result is taken as seen, so the next call finds nothing left.
        Assert.Equal("b", _engine.GenerateUnique(doc, seen));
        Assert.Null(_engine.GenerateUnique(doc, seen));
    }

    [Fact]
    public void GenerateAll_ReturnsEveryDistinctVariantUpToTheCap()
    {
        var doc = _engine.Parse("{a|b} {c|{d|e}}");

        // 2 × (1 + 2) = 6 distinct variants.
        Assert.Equal(6, _engine.GenerateAll(doc).Distinct().Count());
        Assert.Equal(4, _engine.GenerateAll(doc, 4).Count);
    }

    [Fact]
    public void VariantCountAndLengthRange()
    {
        Assert.Equal(new BigInteger(6), _engine.GetVariantCount("{a|bb} {c|{d|e}}"));
        // Shortest "a x" is 3; longest "bb x" is 4 plus 100 for %name%, giving 104.
        Assert.Equal((3, 104), _engine.GetLengthRange("{a|bb} x%name%")); // a variable counts as 0..100
    }

    [Fact]
    public void WeightNormalizer_RescalesWeightsToHundred()
    {
        var result = WeightNormalizer.Normalize("{20%a|20%b} and {1%x|2%y|1%z}");

        // 20/20 becomes 50/50 and 1/2/1 out of 4 becomes 25/50/25; both groups were changed, hence
        // 2.
        Assert.Equal(new WeightNormalizer.NormalizationResult("{50%a|50%b} and {25%x|50%y|25%z}", 2), result);
    }

    [Fact]
    public void ConditionalSummary_ListsEveryConditionalWithLocation()
    {
        var doc = _engine.Parse("Hi {if:vip=yes>{friend|pal}|there}\n{x|{if:lang=fr>Bonjour|Hello}}");

        // The column is that of the "{" opening the conditional, including one nested in another
        // group.
        Assert.Equal(new[] { new SpintaxConditionalSummary("vip", "yes", 1, 4), new("lang", "fr", 2, 4) },
            SpintaxConditionalSummary.Collect(doc));
        Assert.Empty(SpintaxConditionalSummary.Collect(null));
    }

    [Fact]
    public void Variables_ResolveAndDriveConditionals_UnknownStayAsWritten()
    {
        var vars = new Dictionary<string, string> { ["name"] = "Ann", ["tier"] = "gold" };

        // The condition matches ignoring case (GOLD against gold); the unknown %code% is left as
        // written.
        Assert.Equal("Dear Ann, thanks %code%",
            _engine.Generate("Dear %name%, {if:tier=GOLD>thanks|hello} %code%", variables: vars));
    }
}
