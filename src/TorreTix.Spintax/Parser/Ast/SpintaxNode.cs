/*
 * Base for all tree nodes, carrying source offset, line and column.
 */
namespace TorreTix.Spintax.Parser.Ast;

public abstract class SpintaxNode
{
    public int Position { get; init; }
    public int Line { get; init; }
    public int Column { get; init; }
}
