/*
 * Raised for input the parser rejects, with the offending token's location when known; all three
 * location values are optional.
 */
namespace TorreTix.Spintax.Parser;

public class SpintaxParseException : Exception
{
    public int? Position { get; }
    public int? Line { get; }
    public int? Column { get; }

    public SpintaxParseException(string message, int? position = null, int? line = null, int? column = null) : base(message)
    {
        Position = position;
        Line = line;
        Column = column;
    }
}
