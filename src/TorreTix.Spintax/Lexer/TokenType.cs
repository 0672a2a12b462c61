namespace TorreTix.Spintax.Lexer;

/// <summary>Represents the type of token produced by the Spintax lexer.</summary>
public enum TokenType
{
    /// <summary>Literal text content (no braces).</summary>
    Text,

    /// <summary><c>{</c> - opening brace of a spin or conditional group.</summary>
    OpenBrace,

    /// <summary><c>}</c> - closing brace of a group.</summary>
    CloseBrace,

    /// <summary><c>|</c> - pipe separator between options.</summary>
    Pipe,

    /// <summary><c>%</c> - variable placeholder prefix.</summary>
    VariableStart,

    /// <summary><c>%</c> appearing as a weighted option prefix (e.g. <c>{30%Hello|70%Hi}</c>).</summary>
    WeightPercent,

    /// <summary><c>?</c> - conditional start (e.g. <c>{?age=18|Adult|Minor}</c>).</summary>
    ConditionalStart,

    /// <summary><c>=</c> - equals separator in a conditional expression.</summary>
    ConditionalArrow,

    /// <summary><c>=</c> in variable assignment position.</summary>
    Equals,

    /// <summary>End of input.</summary>
    EndOfInput,
}
