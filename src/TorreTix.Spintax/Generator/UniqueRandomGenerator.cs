using TorreTix.Spintax.Parser.Ast;

namespace TorreTix.Spintax.Generator;

/// <summary>
/// Generates random unique variants of a spintax document without duplicate output.
/// </summary>
public class UniqueRandomGenerator
{
    private readonly Dictionary<string, string> _variables;
    private readonly Random _random;
    private readonly int _maxRetries;
    private readonly HashSet<string> _seen = new();

    public UniqueRandomGenerator(Random? random = null, Dictionary<string, string>? variables = null, int maxRetries = 100)
    {
        _random = random ?? Random.Shared;
        // A supplied dictionary keeps its own comparer; only the default ignores case.
        _variables = variables ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _maxRetries = maxRetries;
    }

    /// <summary>Number of unique variants generated so far.</summary>
    public int SeenCount => _seen.Count;

    /// <summary>
    /// Tries to generate a unique variant. Returns null if maxRetries exceeded without
    /// finding an unseen variant (document may be fully exhausted).
    /// </summary>
    public string? Generate(DocumentNode document)
    {
        var generator = new SpintaxGenerator(_random, _variables);
        // A maxRetries of zero or less makes no attempt and always returns null.
        for (var attempt = 0; attempt < _maxRetries; attempt++)
        {
            var candidate = generator.Generate(document);
            // Add returns false for a repeat, so a candidate is returned only if no earlier call
            // since Reset emitted it.
            if (_seen.Add(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>Clears the seen-set, allowing previously generated variants to appear again.</summary>
    public void Reset() => _seen.Clear();
}
