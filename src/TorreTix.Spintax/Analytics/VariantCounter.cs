using System.Numerics;
using TorreTix.Spintax.Parser.Ast;

namespace TorreTix.Spintax.Analytics;

/// <summary>
/// Computes the number of unique variants a spintax document can produce and the
/// minimum/maximum text length of any variant (without actually generating any text).
/// </summary>
public class VariantCounter
{
    private readonly Dictionary<string, string> _variables;

    /// <param name="variables">Values that decide which branch of each conditional is counted, as in generation.</param>
    public VariantCounter(Dictionary<string, string>? variables = null)
    {
        // Names match ignoring case, as in both generators. Later changes to the caller's
        // dictionary are not seen.
        _variables = new Dictionary<string, string>(variables ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Counts the total number of unique variants this document can produce.</summary>
    public BigInteger Count(DocumentNode document)
    {
        return CountChildren(document.Children);
    }

    /// <summary>
    /// Children multiply: "a{b|c}{d|e|f}" gives 1 × 2 × 3 = 6. An empty list counts 1, the empty
    /// text.
    /// </summary>
    private BigInteger CountChildren(List<SpintaxNode> children)
    {
        var total = BigInteger.One;
        foreach (var child in children)
            total *= CountNode(child);
        return total;
    }

    private BigInteger CountNode(SpintaxNode node) => node switch
    {
        TextNode => BigInteger.One,
        VariableNode => BigInteger.One,
        ConditionalNode c => CountConditional(c),
        SpinGroupNode g => CountSpinGroup(g),
        _ => BigInteger.One,
    };

    private BigInteger CountConditional(ConditionalNode conditional)
    {
        // Only the branch the generators take for these variables produces output.
        var matches = _variables.TryGetValue(conditional.Variable, out var actual)
                  && string.Equals(actual, conditional.Value, StringComparison.OrdinalIgnoreCase);
        return CountChildren(matches ? conditional.TrueOption.Children : conditional.FalseOption.Children);
    }

    /// <summary>
    /// Options add up: "{a|{b|c}}" gives 1 + 2 = 3. This counts choice paths, not distinct strings,
    /// so "{a|a}" counts 2. SequentialGenerator counts the same way, so each index below this total
    /// selects one path there.
    /// </summary>
    private BigInteger CountSpinGroup(SpinGroupNode group)
    {
        if (group.Options.Count == 0) return BigInteger.One;
        var total = BigInteger.Zero;
        foreach (var option in group.Options)
            total += CountChildren(option.Children);
        return total;
    }

    /// <summary>
    /// Returns the (minimum, maximum) length, in characters, across all possible variants.
    /// Variables are treated as producing a placeholder of unknown length counted as 0..100.
    /// </summary>
    public (int Min, int Max) GetLengthRange(DocumentNode document)
    {
        return GetChildrenLengthRange(document.Children);
    }

    private (int Min, int Max) GetChildrenLengthRange(List<SpintaxNode> children)
    {
        var min = 0;
        var max = 0;
        foreach (var child in children)
        {
            var (cMin, cMax) = GetNodeLengthRange(child);
            min += cMin;
            max += cMax;
        }
        return (min, max);
    }

    /// <summary>
    /// Unknown node types add no length, while the counter above treats them as 1 variant.
    /// </summary>
    private (int Min, int Max) GetNodeLengthRange(SpintaxNode node) => node switch
    {
        TextNode t => (t.Text.Length, t.Text.Length),
        VariableNode => (0, 100),
        ConditionalNode c => GetConditionalLengthRange(c),
        SpinGroupNode g => GetSpinGroupLengthRange(g),
        _ => (0, 0),
    };

    private (int Min, int Max) GetConditionalLengthRange(ConditionalNode conditional)
    {
        // A variable given to the counter fixes the branch, as in generation; otherwise either may be taken.
        if (_variables.TryGetValue(conditional.Variable, out var actual))
            return GetChildrenLengthRange(string.Equals(actual, conditional.Value, StringComparison.OrdinalIgnoreCase)
                ? conditional.TrueOption.Children : conditional.FalseOption.Children);
        var trueRange = GetChildrenLengthRange(conditional.TrueOption.Children);
        var falseRange = GetChildrenLengthRange(conditional.FalseOption.Children);
        return (Math.Min(trueRange.Min, falseRange.Min), Math.Max(trueRange.Max, falseRange.Max));
    }

    private (int Min, int Max) GetSpinGroupLengthRange(SpinGroupNode group)
    {
        // The early return keeps int.MaxValue from leaking out for an empty group.
        if (group.Options.Count == 0) return (0, 0);
        var min = int.MaxValue;
        var max = 0;
        foreach (var option in group.Options)
        {
            var (oMin, oMax) = GetChildrenLengthRange(option.Children);
            min = Math.Min(min, oMin);
            max = Math.Max(max, oMax);
        }
        return (min, max);
    }
}
