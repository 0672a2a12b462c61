/*
 * Literal text, emitted unchanged by the generator.
 */
namespace TorreTix.Spintax.Parser.Ast;

public class TextNode : SpintaxNode
{
    public string Text { get; init; } = string.Empty;
}
