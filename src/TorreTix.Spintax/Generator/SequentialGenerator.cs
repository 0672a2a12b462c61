/*
 * Turns a variant index into one output string of a parsed spintax tree, giving one distinct
 * combination per index below the total count. The Count methods size each subtree, and the
 * Generate methods use those sizes to split the index. A sequence multiplies its child counts and
 * a spin group adds its option counts. A conditional uses only the branch its variable selects, in
 * both passes, so counts and output agree. Weights play no part.
 */
using System.Numerics;
using System.Text;
using TorreTix.Spintax.Parser.Ast;

namespace TorreTix.Spintax.Generator;

public class SequentialGenerator
{
    private readonly Dictionary<string, string> _variables;

    public SequentialGenerator(Dictionary<string, string>? variables = null)
    {
        // Copied into a case-insensitive dictionary, so variable lookups ignore case; null yields
        // an empty set.
        _variables = new Dictionary<string, string>(variables ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    public string Generate(DocumentNode document, BigInteger variantIndex)
    {
        return GenerateFromChildren(document.Children, variantIndex);
    }

    /// <summary>
    /// Treats the index as a mixed-radix number with the first child as the lowest digit. For
    /// A{b|c}{d|e|f} with index 4, the text takes 4%1=0, the first group takes 4%2=0 (giving b,
    /// with 2 left) and the second takes 2%3=2 (giving f), so the output is Abf. Counts are never
    /// below one, so the division cannot fail, and any quotient left after the last child is
    /// dropped.
    /// </summary>
    private string GenerateFromChildren(List<SpintaxNode> children, BigInteger index)
    {
        var sb = new StringBuilder();
        var remainingIndex = index;

        foreach (var child in children)
        {
            var count = CountNode(child);
            var subIndex = remainingIndex % count;
            remainingIndex /= count;

            sb.Append(GenerateNode(child, subIndex));
        }

        return sb.ToString();
    }

    private string GenerateNode(SpintaxNode node, BigInteger index)
    {
        return node switch
        {
            TextNode textNode => textNode.Text,
            ConditionalNode conditional => GenerateConditional(conditional, index),
            SpinGroupNode spinGroup => GenerateSpinGroup(spinGroup, index),
            VariableNode variable => ResolveVariable(variable),
            _ => string.Empty
        };
    }

    private string GenerateConditional(ConditionalNode conditional, BigInteger index)
    {
        if (_variables.TryGetValue(conditional.Variable, out var val) &&
            string.Equals(val, conditional.Value, StringComparison.OrdinalIgnoreCase))
        {
            return GenerateFromChildren(conditional.TrueOption.Children, index);
        }
        return GenerateFromChildren(conditional.FalseOption.Children, index);
    }

    /// <summary>
    /// Options occupy consecutive index ranges sized by their own counts. In {x|{y|z}} the counts
    /// are 1 and 2, so index 2 skips x (range 0) and selects z with sub-index 1.
    /// </summary>
    private string GenerateSpinGroup(SpinGroupNode group, BigInteger index)
    {
        if (group.Options.Count == 0) return string.Empty;

        var currentTotal = BigInteger.Zero;

        foreach (var option in group.Options)
        {
            var optionCount = CountChildren(option.Children);
            if (index < currentTotal + optionCount)
            {
                var subIndex = index - currentTotal;
                return GenerateFromChildren(option.Children, subIndex);
            }
            currentTotal += optionCount;
        }

        // Reached only if the index lies outside the summed ranges; it falls back to the first
        // variant of the first option.
        return GenerateFromChildren(group.Options[0].Children, BigInteger.Zero);
    }

    private string ResolveVariable(VariableNode variable)
    {
        if (_variables.TryGetValue(variable.Name, out var val))
        {
            return val;
        }
        // Unknown variables are echoed back in their %name% form.
        return $"%{variable.Name}%";
    }

    private BigInteger CountChildren(List<SpintaxNode> children)
    {
        var total = BigInteger.One;
        foreach (var child in children)
        {
            total *= CountNode(child);
        }
        return total;
    }

    private BigInteger CountNode(SpintaxNode node)
    {
        return node switch
        {
            TextNode => BigInteger.One,
            VariableNode => BigInteger.One,
            ConditionalNode conditional => CountConditional(conditional),
            SpinGroupNode spinGroup => CountSpinGroup(spinGroup),
            _ => BigInteger.One
        };
    }

    private BigInteger CountConditional(ConditionalNode conditional)
    {
        // Only the branch the generators take for these variables produces output.
        var matches = _variables.TryGetValue(conditional.Variable, out var actual)
                  && string.Equals(actual, conditional.Value, StringComparison.OrdinalIgnoreCase);
        return CountChildren(matches ? conditional.TrueOption.Children : conditional.FalseOption.Children);
    }

    private BigInteger CountSpinGroup(SpinGroupNode group)
    {
        // An empty group counts as one variant, matching the empty string GenerateSpinGroup
        // returns for it.
        if (group.Options.Count == 0) return BigInteger.One;
        var total = BigInteger.Zero;
        foreach (var option in group.Options)
        {
            total += CountChildren(option.Children);
        }
        return total;
    }
}
