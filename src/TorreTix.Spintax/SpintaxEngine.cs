using System.Numerics;
using System.Collections.Generic;
using TorreTix.Spintax.Lexer;
using TorreTix.Spintax.Parser;
using TorreTix.Spintax.Parser.Ast;
using TorreTix.Spintax.Analytics;
using TorreTix.Spintax.Generator;
using TorreTix.Spintax.Validation;

namespace TorreTix.Spintax;

/// <summary>
/// High-level Spintax engine combining lexer, parser, generator, and analytics.
/// </summary>
public class SpintaxEngine
{
    private readonly SpintaxValidator _validator;

    /// <summary>
    /// Initialize the engine with an optional max nesting depth for validation.
    /// </summary>
    public SpintaxEngine(int maxNestingDepth = 10, IEnumerable<string>? knownVariables = null)
    {
        // Both settings reach only the validator; generation and counting do not use them.
        _validator = new SpintaxValidator(maxNestingDepth, knownVariables);
    }

    /// <summary>
    /// Parse the given text into a Spintax AST.
    /// </summary>
    public DocumentNode Parse(string text)
    {
        // Each call builds a new lexer and parser, so every string overload repeats the full
        // parse.
        var lexer = new SpintaxLexer(text);
        var tokens = lexer.Tokenize();

        var parser = new SpintaxParser();
        return parser.Parse(tokens);
    }

    /// <summary>
    /// Validate the given Spintax text, returning parse diagnostics and structural issues.
    /// </summary>
    public List<Diagnostic> Validate(string text)
    {
        var document = Parse(text);
        // The raw text goes along with the AST because the brace, escape and stray-character
        // checks scan the source, not the tree.
        return _validator.Validate(document, text);
    }

    /// <summary>
    /// Returns non-error diagnostics (consistency, etc.) for the given Spintax text.
    /// </summary>
    public List<Diagnostic> GetInfoDiagnostics(string text)
    {
        var document = Parse(text);
        return _validator.GetInfoDiagnostics(document, text);
    }

    /// <summary>
    /// Generate a single variant from the given Spintax text.
    /// </summary>
    public string Generate(string text, Random? random = null, Dictionary<string, string>? variables = null)
    {
        var document = Parse(text);
        var generator = new SpintaxGenerator(random, variables);
        return generator.Generate(document);
    }

    /// <summary>
    /// Generate a single variant from a pre-parsed AST document.
    /// For hot loops, cache the AST from Parse() and call this overload for each iteration.
    /// </summary>
    public string Generate(DocumentNode document, Random? random = null, Dictionary<string, string>? variables = null)
    {
        var generator = new SpintaxGenerator(random, variables);
        return generator.Generate(document);
    }

    /// <summary>
    /// Deterministically generate the Nth variant for the given Spintax text.
    /// </summary>
    public string GenerateSequential(string text, int variantIndex, Dictionary<string, string>? variables = null)
    {
        var document = Parse(text);
        return GenerateSequential(document, variantIndex, variables);
    }

    /// <summary>
    /// Deterministically generate the Nth variant from a pre-parsed AST document.
    /// For hot loops, cache the AST from Parse() and call this overload for each iteration.
    /// </summary>
    public string GenerateSequential(DocumentNode document, int variantIndex, Dictionary<string, string>? variables = null)
    {
        var generator = new SequentialGenerator(variables);
        return generator.Generate(document, variantIndex);
    }

    /// <summary>
    /// Generate a variant not yet in the provided set. Returns null if all attempts produce duplicates.
    /// </summary>
    public string? GenerateUnique(DocumentNode document, HashSet<string> seen, Random? random = null, Dictionary<string, string>? variables = null)
    {
        // One generator serves every attempt, so its random state moves on between tries.
        // Random.Shared is used when no Random is given.
        var generator = new SpintaxGenerator(random ?? Random.Shared, variables);
        for (var i = 0; i < 100; i++)
        {
            var result = generator.Generate(document);
            // HashSet.Add both tests and records, so the caller's set grows by each returned
            // variant and later calls avoid it.
            if (seen.Add(result)) return result;
        }

        // Expected once most variants are already in the set; a two-variant text returns null on
        // the third call with the same set.
        return null; // All 100 attempts produced duplicates
    }

    /// <summary>
    /// Generate all unique variants up to the given maximum count.
    /// </summary>
    public List<string> GenerateAll(DocumentNode document, int maxCount = 10_000, Dictionary<string, string>? variables = null)
    {
        // Variables go to the counter as well, so the count agrees with what SequentialGenerator
        // produces for the same values.
        var totalCount = new VariantCounter(variables).Count(document);
        // Capping at maxCount, which is an int, keeps the cast in range even when the BigInteger
        // total is far larger.
        var targetCount = (int)BigInteger.Min(totalCount, maxCount);
        var results = new List<string>(targetCount);
        var generator = new SequentialGenerator(variables);
        // Variants are taken by index 0..targetCount-1 rather than drawn at random, so the list is
        // the same on every call.
        for (var i = 0; i < targetCount; i++)
            results.Add(generator.Generate(document, i));
        return results;
    }

    /// <summary>
    /// Count the number of unique variants this spintax can produce.
    /// </summary>
    public BigInteger GetVariantCount(string text)
    {
        var document = Parse(text);
        return GetVariantCount(document);
    }

    /// <summary>
    /// Count the number of unique variants a parsed AST document can produce.
    /// </summary>
    public BigInteger GetVariantCount(DocumentNode document)
    {
        // Counted without variable values, unlike GenerateAll, which passes its variables to the
        // counter.
        var counter = new VariantCounter();
        return counter.Count(document);
    }

    /// <summary>
    /// Get the minimum and maximum possible output lengths (in characters).
    /// </summary>
    public (int Min, int Max) GetLengthRange(string text)
    {
        var document = Parse(text);
        var estimator = new VariantCounter();
        return estimator.GetLengthRange(document);
    }
}
