/*
 * Produces a batch of text variants from spintax markup on a worker thread, parsing the markup
 * once and handing the parsed document to one of four loops chosen by the generation mode. The
 * random, sequential and exhaustive loops pass every candidate through TryAddVariant, which
 * applies the length limit and the optional deduplication against a shared seen set and updates
 * the counters passed by reference. The unique-random loop applies the length limit itself. When
 * the chosen loop ends, GenerateAsync wraps the kept variants, the counters, the elapsed time and
 * length statistics in a BatchResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using TorreTix.Spintax;
using TorreTix.Spintax.Generator;
using TorreTix.Spintax.Parser.Ast;

namespace TorreTix.Core.Services;

/// <summary>
/// Service for generating multiple unique variants from spintax content.
/// </summary>
public class BatchGenerationService
{
    /// <summary>
    /// Generation options for batch mode.
    /// </summary>
    public record BatchOptions
    {
        /// <summary>
        /// Number of variants to generate.
        /// </summary>
        public int Count { get; init; } = 100;

        /// <summary>
        /// Generation mode (random or sequential).
        /// </summary>
        public GenerationMode Mode { get; init; }

        /// <summary>
        /// Skip duplicate variants.
        /// </summary>
        public bool SkipDuplicates { get; init; } = true;

        /// <summary>
        /// Maximum characters per variant (null = no limit).
        /// </summary>
        public int? MaxCharacters { get; init; }

        /// <summary>
        /// Variables to preset.
        /// </summary>
        public Dictionary<string, string>? Variables { get; init; }
    }

    /// <summary>
    /// Result of batch generation.
    /// </summary>
    public record BatchResult
    {
        /// <summary>
        /// Generated variants.
        /// </summary>
        public List<string> Variants { get; init; } = new();

        /// <summary>
        /// Total generated before deduplication.
        /// </summary>
        public int TotalGenerated { get; init; }

        /// <summary>
        /// Number of duplicates skipped.
        /// </summary>
        public int DuplicatesSkipped { get; init; }

        /// <summary>
        /// Number of variants that exceeded max characters.
        /// </summary>
        public int TruncatedCount { get; init; }

        /// <summary>
        /// Time taken for generation.
        /// </summary>
        public TimeSpan Elapsed { get; init; }

        /// <summary>
        /// Minimum variant length.
        /// </summary>
        public int MinLength { get; init; }

        /// <summary>
        /// Maximum variant length.
        /// </summary>
        public int MaxLength { get; init; }

        /// <summary>
        /// Average variant length.
        /// </summary>
        public double AvgLength { get; init; }
    }

    /// <summary>
    /// Generate multiple unique variants from spintax content.
    /// </summary>
    /// <param name="spintaxText">Spintax markup text.</param>
    /// <param name="options">Generation options.</param>
    /// <param name="progress">Progress reporter (0-100).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Batch generation result with variants and statistics.</returns>
    public async Task<BatchResult> GenerateAsync(
        string spintaxText,
        BatchOptions options,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The whole batch runs inside Task.Run, so parsing and generation happen off the caller's
        // thread. Each loop checks the token on every iteration, and a cancellation surfaces as an
        // OperationCanceledException when the task is awaited.
        return await Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            var engine = new SpintaxEngine();
            var doc = engine.Parse(spintaxText);

            // These collections and counters are shared state. Whichever loop runs appends to
            // variants and updates the counters by reference, so the statistics built below
            // reflect only that loop.
            var variants = new List<string>();
            var seen = new HashSet<string>();
            var duplicatesSkipped = 0;
            var truncatedCount = 0;
            var totalGenerated = 0;

            switch (options.Mode)
            {
                case GenerationMode.Sequential:
                    GenerateSequential(engine, doc, options, variants, seen,
                        ref duplicatesSkipped, ref truncatedCount, ref totalGenerated,
                        progress, cancellationToken);
                    break;
                case GenerationMode.Exhaustive:
                    GenerateExhaustive(engine, doc, options, variants, seen,
                        ref duplicatesSkipped, ref truncatedCount, ref totalGenerated,
                        progress, cancellationToken);
                    break;
                case GenerationMode.UniqueRandom:
                    GenerateUniqueRandom(engine, doc, options, variants,
                        ref truncatedCount, ref totalGenerated,
                        progress, cancellationToken);
                    break;
                // Any mode not matched above falls through to the random loop.
                default:
                    GenerateRandom(engine, doc, options, variants, seen,
                        ref duplicatesSkipped, ref truncatedCount, ref totalGenerated,
                        progress, cancellationToken);
                    break;
            }

            sw.Stop();

            // Length statistics cover only kept variants. When none were kept, all three are 0,
            // because Min, Max and Average would throw on an empty sequence.
            return new BatchResult
            {
                Variants = variants,
                TotalGenerated = totalGenerated,
                DuplicatesSkipped = duplicatesSkipped,
                TruncatedCount = truncatedCount,
                Elapsed = sw.Elapsed,
                MinLength = variants.Count > 0 ? variants.Min(v => v.Length) : 0,
                MaxLength = variants.Count > 0 ? variants.Max(v => v.Length) : 0,
                AvgLength = variants.Count > 0 ? variants.Average(v => v.Length) : 0
            };
        }, cancellationToken);
    }

    private static void GenerateRandom(
        SpintaxEngine engine,
        DocumentNode doc,
        BatchOptions options,
        List<string> variants,
        HashSet<string> seen,
        ref int duplicatesSkipped,
        ref int truncatedCount,
        ref int totalGenerated,
        IProgress<int>? progress,
        CancellationToken ct)
    {
        // Counts consecutive rejected candidates. Five hundred rejections in a row end the loop
        // even below options.Count, so markup with fewer distinct or short-enough variants than
        // requested cannot loop forever.
        var noProgressCount = 0;
        while (variants.Count < options.Count && noProgressCount < 500)
        {
            ct.ThrowIfCancellationRequested();

            var variant = engine.Generate(doc, null, options.Variables);
            totalGenerated++;

            if (!TryAddVariant(variant, options, variants, seen, ref duplicatesSkipped, ref truncatedCount))
            {
                noProgressCount++;
                continue;
            }

            noProgressCount = 0;

            // Report progress
            if (totalGenerated % 100 == 0)
            {
                // Reports the percent of requested variants kept so far, once every 100 attempts
                // rather than every 100 kept; e.g. 150 kept of 300 requested at attempt 200
                // reports 50. The loop only runs when options.Count is positive, so the division
                // cannot be by zero.
                progress?.Report(variants.Count * 100 / options.Count);
            }
        }
    }

    private static void GenerateSequential(
        SpintaxEngine engine,
        DocumentNode doc,
        BatchOptions options,
        List<string> variants,
        HashSet<string> seen,
        ref int duplicatesSkipped,
        ref int truncatedCount,
        ref int totalGenerated,
        IProgress<int>? progress,
        CancellationToken ct)
    {
        // Capping at options.Count keeps the BigInteger-to-int cast in range even when the markup
        // has more combinations than an int can hold; e.g. 10^12 combinations with a Count of 100
        // gives 100.
        var totalCount = (int)BigInteger.Min(engine.GetVariantCount(doc), new BigInteger(options.Count));

        // Because i stops at totalCount, rejected indexes are not replaced, so fewer than
        // options.Count variants come back whenever any index yields a duplicate or an over-length
        // variant.
        for (int i = 0; i < totalCount && variants.Count < options.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var variant = engine.GenerateSequential(doc, i, options.Variables);
            totalGenerated++;

            TryAddVariant(variant, options, variants, seen, ref duplicatesSkipped, ref truncatedCount);

            // Report progress
            if (i % 100 == 0)
            {
                // Reported on indexes 0, 100, 200 and so on. No final report follows the loop, so
                // the last reported value may stay below 100.
                progress?.Report(variants.Count * 100 / options.Count);
            }
        }
    }

    private static void GenerateExhaustive(
        SpintaxEngine engine,
        DocumentNode doc,
        BatchOptions options,
        List<string> variants,
        HashSet<string> seen,
        ref int duplicatesSkipped,
        ref int truncatedCount,
        ref int totalGenerated,
        IProgress<int>? progress,
        CancellationToken ct)
    {
        // Walk combinations in order, up to the requested count
        var totalPossible = engine.GetVariantCount(doc);
        // This is the same capped cast as in GenerateSequential. Because total never exceeds
        // options.Count and each pass adds at most one variant, no separate check on
        // variants.Count is needed.
        var total = (int)BigInteger.Min(totalPossible, new BigInteger(options.Count));

        for (int i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();

            var variant = engine.GenerateSequential(doc, i, options.Variables);
            totalGenerated++;

            TryAddVariant(variant, options, variants, seen, ref duplicatesSkipped, ref truncatedCount);

            // Report progress
            if (i % 100 == 0)
            {
                // Unlike the other loops, progress here tracks indexes walked out of total rather
                // than variants kept; e.g. i = 300 of a total of 500 reports 60. Inside the loop
                // total is at least 1, so the division is safe.
                progress?.Report(i * 100 / total);
            }
        }

        // Ensure 100% is reported when done
        progress?.Report(100);
    }

    private static void GenerateUniqueRandom(
        SpintaxEngine engine,
        DocumentNode doc,
        BatchOptions options,
        List<string> variants,
        ref int truncatedCount,
        ref int totalGenerated,
        IProgress<int>? progress,
        CancellationToken ct)
    {
        var generator = new UniqueRandomGenerator(null, options.Variables, maxRetries: 100);

        var noProgressCount = 0;
        // This loop neither reads SkipDuplicates nor fills a seen set, so DuplicatesSkipped stays
        // 0 in this mode. A run of 200 consecutive null results ends it early.
        while (variants.Count < options.Count && noProgressCount < 200)
        {
            ct.ThrowIfCancellationRequested();

            var variant = generator.Generate(doc);
            totalGenerated++;

            if (variant == null)
            {
                noProgressCount++;
                continue;
            }

            // The counter resets before the length check, so over-length variants count as
            // progress. Only a run of null results stops the loop before options.Count is reached.
            noProgressCount = 0;

            if (options.MaxCharacters.HasValue && variant.Length > options.MaxCharacters.Value)
            {
                truncatedCount++;
                continue;
            }

            variants.Add(variant);

            if (totalGenerated % 100 == 0)
            {
                progress?.Report(variants.Count * 100 / options.Count);
            }
        }
    }

    /// <summary>
    /// Returns true only when the variant was added. The length check runs first, so an over-length
    /// variant never enters seen and is counted as truncated, not as a duplicate; e.g. with
    /// MaxCharacters at 50, a repeated 60-character variant increments only truncatedCount. With
    /// SkipDuplicates false, seen is never touched and repeats are kept.
    /// </summary>
    private static bool TryAddVariant(
        string variant,
        BatchOptions options,
        List<string> variants,
        HashSet<string> seen,
        ref int duplicatesSkipped,
        ref int truncatedCount)
    {
        // Check max characters
        if (options.MaxCharacters.HasValue && variant.Length > options.MaxCharacters.Value)
        {
            truncatedCount++;
            return false;
        }

        // Check duplicates
        if (options.SkipDuplicates && !seen.Add(variant))
        {
            duplicatesSkipped++;
            return false;
        }

        variants.Add(variant);
        return true;
    }
}
