/*
 * An option with a leading percentage, such as 30 in {30%a|70%b}.
 */
namespace TorreTix.Spintax.Parser.Ast;

public class WeightedOptionNode : OptionNode
{
    public int WeightPercent { get; init; }
}
