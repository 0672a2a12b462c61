namespace TorreTix.Spintax.Parser.Ast;

public class SpinGroupNode : SpintaxNode
{
    /// <summary>
    /// Options are appended in place; the list starts empty, never null.
    /// </summary>
    public List<OptionNode> Options { get; } = new();

    // Depth recorded at parse time, 1-based (top-level spin group = 1).
    public int NestingDepth { get; set; }
}
