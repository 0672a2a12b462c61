/*
 * Flattens a parsed document into a depth-first list of its conditional nodes, recording each
 * one's variable, value, line and column; Collect starts a recursive walk through conditional
 * branches and spin-group options that skips every other node type.
 */
using TorreTix.Spintax.Parser.Ast;

namespace TorreTix.Spintax.Validation;

/// <summary>
/// Collects all conditional nodes with their variable, value and location.
/// </summary>
public sealed record SpintaxConditionalSummary(string Variable, string Value, int Line, int Column)
{
    public static List<SpintaxConditionalSummary> Collect(DocumentNode? document)
    {
        var results = new List<SpintaxConditionalSummary>();
        // A null document yields an empty list instead of throwing.
        if (document is null) return results;
        Walk(document.Children, results);
        return results;
    }

    private static void Walk(IEnumerable<SpintaxNode> nodes, List<SpintaxConditionalSummary> results)
    {
        foreach (var node in nodes)
        {
            switch (node)
            {
                case ConditionalNode c:
                    results.Add(new SpintaxConditionalSummary(c.Variable, c.Value, c.Line, c.Column));
                    // Both branches are walked, whatever the condition would evaluate to.
                    Walk(c.TrueOption.Children, results);
                    Walk(c.FalseOption.Children, results);
                    break;
                case SpinGroupNode g:
                    foreach (var opt in g.Options) Walk(opt.Children, results);
                    break;
            }
        }
    }
}
