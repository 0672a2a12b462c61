/*
 * Builds one text by walking the document tree depth-first and concatenating each node's output.
 * Spin groups pick one option uniformly, or by weight when any option carries a weight percent.
 * Conditionals pick a branch by comparing a variable, ignoring case. Variables are replaced from
 * the same dictionary. All random choices draw on the one shared Random instance.
 */
using System.Text;
using TorreTix.Spintax.Parser.Ast;

namespace TorreTix.Spintax.Generator;

/// <summary>
/// Generates texts from a parsed spintax document using random selection, seeding, or weighted options.
/// </summary>
public class SpintaxGenerator
{
    private readonly Random _random;
    private readonly Dictionary<string, string> _variables;

    public SpintaxGenerator(Random? random = null, Dictionary<string, string>? variables = null)
    {
        // Passing a seeded Random makes the output repeatable; otherwise the process-wide shared
        // instance is used.
        _random = random ?? Random.Shared;
        // Copies the caller's entries into a case-insensitive dictionary, so variable names match
        // regardless of case.
        _variables = new Dictionary<string, string>(variables ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Generates a single text variant from the document.</summary>
    public string Generate(DocumentNode document)
    {
        return GenerateFromChildren(document.Children);
    }

    private string GenerateFromChildren(List<SpintaxNode> children)
    {
        var sb = new StringBuilder();
        foreach (var child in children)
            sb.Append(GenerateNode(child));
        return sb.ToString();
    }

    private string GenerateNode(SpintaxNode node) => node switch
    {
        TextNode t => t.Text,
        ConditionalNode cond => GenerateConditional(cond),
        SpinGroupNode group => GenerateSpinGroup(group),
        VariableNode v => ResolveVariable(v),
        _ => string.Empty,
    };

    private string GenerateSpinGroup(SpinGroupNode group)
    {
        if (group.Options.Count == 0) return string.Empty;

        // A single weighted option is enough to switch the whole group to weighted selection.
        var hasWeighted = group.Options.Any(o => o is WeightedOptionNode);
        if (hasWeighted)
            return GenerateWeighted(group);

        var selected = group.Options[_random.Next(group.Options.Count)];
        return GenerateFromChildren(selected.Children);
    }

    private string GenerateWeighted(SpinGroupNode group)
    {
        var weights = BuildWeights(group);
        var totalWeight = 0;
        foreach (var w in weights)
            totalWeight += w;

        // For example, when every option is an explicit 0%, the pick falls back to uniform.
        if (totalWeight <= 0)
            return GenerateFromChildren(group.Options[_random.Next(group.Options.Count)].Children);

        // The roll lands in the first option whose running total exceeds it: weights {30,70} with
        // roll 45 skip option one (30) and take option two (100).
        var roll = _random.Next(totalWeight);
        var cumulative = 0;
        for (var i = 0; i < group.Options.Count; i++)
        {
            cumulative += weights[i];
            if (roll < cumulative)
                return GenerateFromChildren(group.Options[i].Children);
        }

        return GenerateFromChildren(group.Options[^1].Children);
    }

    private static int[] BuildWeights(SpinGroupNode group)
    {
        var weights = new int[group.Options.Count];
        var explicitTotal = 0;
        var unspecifiedCount = 0;

        for (var i = 0; i < group.Options.Count; i++)
        {
            if (group.Options[i] is WeightedOptionNode w)
            {
                weights[i] = Math.Max(0, w.WeightPercent);
                explicitTotal += weights[i];
            }
            else
            {
                // The -1 marks an option to fill in below; explicit weights are clamped to at
                // least 0, so they never collide with the marker.
                weights[i] = -1;
                unspecifiedCount++;
            }
        }

        if (unspecifiedCount == 0)
            return weights;

        // The share left of 100 is split evenly, and the remainder goes one point at a time to the
        // earliest options: {30%A|B|C|D} gives 70 split as 24, 23, 23.
        var remainder = Math.Max(0, 100 - explicitTotal);
        var perItem = remainder / unspecifiedCount;
        var extra = remainder - perItem * unspecifiedCount;
        for (var i = 0; i < weights.Length; i++)
        {
            if (weights[i] == -1)
            {
                weights[i] = perItem;
                if (extra > 0)
                {
                    weights[i]++;
                    extra--;
                }
            }
        }

        return weights;
    }

    private string GenerateConditional(ConditionalNode conditional)
    {
        // A variable that isn't set counts as a mismatch, so the false branch is produced.
        var matches = _variables.TryGetValue(conditional.Variable, out var actual)
                  && string.Equals(actual, conditional.Value, StringComparison.OrdinalIgnoreCase);
        return GenerateFromChildren(matches ? conditional.TrueOption.Children : conditional.FalseOption.Children);
    }

    private string ResolveVariable(VariableNode variable)
    {
        if (_variables.TryGetValue(variable.Name, out var value))
            return value;
        // An unknown variable is left in the output as its %name% placeholder.
        return $"%{variable.Name}%";
    }
}
