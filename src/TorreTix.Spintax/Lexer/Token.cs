/*
 * Immutable token holding its kind, text value, 0-based offset and 1-based line and column;
 * ToString renders, for example, Text(abc) at 1:5.
 */
namespace TorreTix.Spintax.Lexer;

public readonly struct Token
{
    public TokenType Type { get; init; }
    public string Value { get; init; }
    public int Position { get; init; }
    public int Line { get; init; }
    public int Column { get; init; }

    public Token(TokenType type, string value, int position, int line, int column)
    {
        Type = type;
        Value = value;
        Position = position;
        Line = line;
        Column = column;
    }

    public override string ToString()
    {
        return $"{Type}({Value}) at {Line}:{Column}";
    }
}
