/*
 * Root of a parsed tree; its children form the top-level sequence.
 */
namespace TorreTix.Spintax.Parser.Ast;

public class DocumentNode : SpintaxNode
{
    public List<SpintaxNode> Children { get; } = new();
}
