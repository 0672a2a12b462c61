/*
 * One spin-group alternative or conditional branch, holding a node sequence.
 */
namespace TorreTix.Spintax.Parser.Ast;

public class OptionNode : SpintaxNode
{
    public List<SpintaxNode> Children { get; } = new();
}
