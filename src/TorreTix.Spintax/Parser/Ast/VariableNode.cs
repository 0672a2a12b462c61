/*
 * A %name% reference, replaced by its value when generating.
 */
namespace TorreTix.Spintax.Parser.Ast;

public class VariableNode : SpintaxNode
{
    public string Name { get; init; } = string.Empty;
}
