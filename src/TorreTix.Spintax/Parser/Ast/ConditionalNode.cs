/*
 * Holds an {if:variable=value>...|...} block's test and its two branches, both always present.
 */
namespace TorreTix.Spintax.Parser.Ast;

public class ConditionalNode : SpintaxNode
{
    public string Variable { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public OptionNode TrueOption { get; } = new();
    public OptionNode FalseOption { get; } = new();
}
