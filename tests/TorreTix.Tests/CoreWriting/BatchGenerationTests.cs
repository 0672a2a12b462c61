/*
 * Checks that BatchGenerationService.GenerateAsync expands spintax templates in each
 * GenerationMode. Duplicates, too-long variants, the requested count, cancellation, %variables%
 * and progress are covered, along with the length statistics in the result.
 */
using TorreTix.Core.Services;
using TorreTix.Spintax.Generator;
using TorreTix.Tests.CoreAi;
using Options = TorreTix.Core.Services.BatchGenerationService.BatchOptions;

namespace TorreTix.Tests.CoreWriting;

public class BatchGenerationTests
{
    private readonly BatchGenerationService _service = new();

    [Fact]
    public async Task Exhaustive_GeneratesEveryVariantOnce_AndReportsCompletion()
    {
        var progress = new List<int>();

        // Ten variants are asked for, but "{a|b} {c|d}" has only 4, so every one is produced once.
        var result = await _service.GenerateAsync("{a|b} {c|d}", new Options { Count = 10, Mode = GenerationMode.Exhaustive },
            new SyncProgress<int>(progress.Add));

        Assert.Equal(["a c", "a d", "b c", "b d"], result.Variants.Order());
        // Every variant has 3 characters, so minimum, maximum and average are all 3.
        Assert.Equal((4, 0, 3, 3, 3.0), (result.TotalGenerated, result.DuplicatesSkipped, result.MinLength, result.MaxLength, result.AvgLength));
        // The last progress report must be 100.
        Assert.Equal(100, progress[^1]);
    }

    [Fact]
    public async Task RandomModes_StopWhenVariantsRunOut_SkippingDuplicatesAndOverlongOnes()
    {
        // "bbbbbb" is longer than MaxCharacters 3 and counts as truncated. Repeated draws count as
        // skipped duplicates. Asking for 10 still ends with the 2 variants left.
        var random = await _service.GenerateAsync("{a|bbbbbb|c}", new Options { Count = 10, MaxCharacters = 3 });
        Assert.Equal(["a", "c"], random.Variants.Order());
        Assert.True(random.DuplicatesSkipped > 0 && random.TruncatedCount > 0);

        var unique = await _service.GenerateAsync("{a|b|c}", new Options { Count = 10, Mode = GenerationMode.UniqueRandom });
        Assert.Equal(["a", "b", "c"], unique.Variants.Order());

        // With SkipDuplicates off, two choices can fill a count of 5.
        var withRepeats = await _service.GenerateAsync("{a|b}", new Options { Count = 5, SkipDuplicates = false });
        Assert.Equal(5, withRepeats.Variants.Count);
    }

    [Fact]
    public async Task Sequential_StopsAtTheRequestedCount_AndCancellationStopsGeneration()
    {
        var result = await _service.GenerateAsync("{a|b|c|d}", new Options { Count = 2, Mode = GenerationMode.Sequential });
        Assert.Equal(2, result.Variants.Distinct().Count());

        // The token is already cancelled, so generation must throw before producing anything.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _service.GenerateAsync("{a|b}", new Options(), cancellationToken: new CancellationToken(true)));
    }

    [Fact]
    public async Task Variables_AreFilledInEveryMode()
    {
        // Options is a record, so each mode below copies these options with "with". "{Hi}" has one
        // choice, and %name% is replaced by "Ann".
        var options = new Options { Count = 1, Variables = new() { ["name"] = "Ann" } };

        foreach (var mode in new[] { GenerationMode.Random, GenerationMode.Sequential, GenerationMode.Exhaustive, GenerationMode.UniqueRandom })
            Assert.Equal(["Hi Ann"], (await _service.GenerateAsync("{Hi} %name%", options with { Mode = mode })).Variants);
    }
}
