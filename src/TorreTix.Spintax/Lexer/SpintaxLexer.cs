/*
 * Scans spintax text in one pass into tokens, each stamped with its offset and its 1-based line
 * and column. Braces, pipes and %name% variables become tokens anywhere. A digits-then-% prefix
 * becomes a weight right after an opening brace, or after a pipe inside braces. The header of an
 * {if:...} block turns '=' and '>' into tokens until it closes. Everything else is gathered into
 * text runs, and the list always ends with EndOfInput.
 */
using System.Text;

namespace TorreTix.Spintax.Lexer;

public class SpintaxLexer
{
    private readonly string _input;
    private int _pos;

    /// <summary>
    /// Only used to decide whether a pipe may be followed by a weight; it never goes below zero.
    /// </summary>
    private int _braceDepth;

    // Track if we are reading a conditional block after "if:"
    private bool _inConditionalHeader = false;

    /// <summary>
    /// Line and column are 1-based; Advance moves to column 1 of the next line after a newline.
    /// </summary>
    private int _line = 1;
    private int _column = 1;

    public SpintaxLexer(string input)
    {
        _input = input ?? string.Empty;
    }

    /// <summary>
    /// Resets all scan state first, so the same lexer can tokenize its input again. For
    /// {if:lang=en&gt;Hello|Hi} the output is OpenBrace, ConditionalStart, Text lang, Equals, Text
    /// en, ConditionalArrow, Text Hello, Pipe, Text Hi, CloseBrace, EndOfInput.
    /// </summary>
    public List<Token> Tokenize()
    {
        var tokens = new List<Token>();
        _pos = 0;
        _line = 1;
        _column = 1;
        _braceDepth = 0;
        _inConditionalHeader = false;

        while (_pos < _input.Length)
        {
            var c = _input[_pos];

            switch (c)
            {
                case '{':
                    tokens.Add(new Token(TokenType.OpenBrace, "{", _pos, _line, _column));
                    Advance();
                    _braceDepth++;
                    // A brace followed by if: takes no weight check.
                    if (TryReadConditionalStart(tokens)) continue;
                    TryReadWeight(tokens);
                    continue;

                case '}':
                    tokens.Add(new Token(TokenType.CloseBrace, "}", _pos, _line, _column));
                    Advance();
                    if (_braceDepth > 0) _braceDepth--;
                    // A closing brace, like a pipe, also ends any unfinished conditional header.
                    _inConditionalHeader = false;
                    continue;

                case '|':
                    tokens.Add(new Token(TokenType.Pipe, "|", _pos, _line, _column));
                    Advance();
                    _inConditionalHeader = false;
                    if (_braceDepth > 0)
                    {
                        TryReadWeight(tokens);
                    }
                    continue;

                case '%':
                    tokens.Add(ReadVariable());
                    continue;

                case '\\':
                    // Only metacharacters are escaped; any other backslash is kept as text, as within a run.
                    if (_pos + 1 < _input.Length && _input[_pos + 1] is not ('%' or '\\' or '{' or '|' or '}')) break;
                    // A backslash at the very end of input also lands here and becomes a text
                    // token holding one backslash.
                    tokens.Add(ReadEscaped());
                    continue;

                case '=':
                    if (_inConditionalHeader)
                    {
                        tokens.Add(new Token(TokenType.Equals, "=", _pos, _line, _column));
                        Advance();
                        continue;
                    }
                    break;

                case '>':
                    if (_inConditionalHeader)
                    {
                        tokens.Add(new Token(TokenType.ConditionalArrow, ">", _pos, _line, _column));
                        Advance();
                        _inConditionalHeader = false;
                        continue;
                    }
                    break;
            }

            // Plain text
            tokens.Add(ReadText());
        }

        // Carries an empty value at the final offset, giving the parser a definite stop.
        tokens.Add(new Token(TokenType.EndOfInput, "", _pos, _line, _column));
        return tokens;
    }

    private bool TryReadConditionalStart(List<Token> tokens)
    {
        // Matches if: in either case, but only when at least one character follows the colon.
        if (_pos + 2 < _input.Length &&
            (_input[_pos] == 'i' || _input[_pos] == 'I') &&
            (_input[_pos + 1] == 'f' || _input[_pos + 1] == 'F') &&
            _input[_pos + 2] == ':')
        {
            var startPos = _pos;
            var line = _line;
            var col = _column;

            Advance(); // i
            Advance(); // f
            Advance(); // :

            tokens.Add(new Token(TokenType.ConditionalStart, "if:", startPos, line, col));
            _inConditionalHeader = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Consumes the weight only when the digits are directly followed by '%'. In {30%a|70%b} it
    /// yields WeightPercent 30 and 70; digits without a '%', as in {30a}, are left for the text
    /// reader.
    /// </summary>
    private void TryReadWeight(List<Token> tokens)
    {
        var digitsEnd = _pos;
        while (digitsEnd < _input.Length && char.IsDigit(_input[digitsEnd])) digitsEnd++;

        if (digitsEnd > _pos && digitsEnd < _input.Length && _input[digitsEnd] == '%')
        {
            var startPos = _pos;
            var line = _line;
            var col = _column;

            var digits = _input[_pos..digitsEnd];
            for (int i = _pos; i < digitsEnd; i++) Advance();
            Advance(); // Skip '%'

            tokens.Add(new Token(TokenType.WeightPercent, digits, startPos, line, col));
        }
    }

    /// <summary>
    /// Every character that reaches here is not a stop character for this loop, so at least one is
    /// consumed and Tokenize always advances.
    /// </summary>
    private Token ReadText()
    {
        var startPos = _pos;
        var line = _line;
        var col = _column;
        var sb = new StringBuilder();

        while (_pos < _input.Length)
        {
            var c = _input[_pos];

            // Stop at special characters — any of these terminate a text run.
            if (c == '%' || c == '{' || c == '|' || c == '}')
            {
                break;
            }

            if (_inConditionalHeader && (c == '=' || c == '>'))
            {
                break;
            }

            // Check escapes — covers spintax metacharacters that the lexer would otherwise split on.
            if (c == '\\' && _pos + 1 < _input.Length)
            {
                var nextChar = _input[_pos + 1];
                if (nextChar is '%' or '\\' or '{' or '|' or '}')
                {
                    // Escaped metacharacters end the run so that the next Tokenize pass emits them
                    // as their own text token.
                    break;
                }
            }

            sb.Append(c);
            Advance();
        }

        return new Token(TokenType.Text, sb.ToString(), startPos, line, col);
    }

    /// <summary>
    /// Drops the backslash and returns the following character as a one-character text token; at
    /// end of input the lone backslash itself is returned.
    /// </summary>
    private Token ReadEscaped()
    {
        var startPos = _pos;
        var line = _line;
        var col = _column;

        Advance(); // skip '\'
        if (_pos < _input.Length)
        {
            var charStr = _input[_pos].ToString();
            Advance();
            return new Token(TokenType.Text, charStr, startPos, line, col);
        }

        return new Token(TokenType.Text, "\\", startPos, line, col);
    }

    /// <summary>
    /// Takes everything up to the next '%' as the name, spaces and newlines included; without a
    /// closing '%' the name runs to the end of input.
    /// </summary>
    private Token ReadVariable()
    {
        var startPos = _pos;
        var line = _line;
        var col = _column;

        Advance(); // skip opening '%'

        var sb = new StringBuilder();

        while (_pos < _input.Length && _input[_pos] != '%')
        {
            sb.Append(_input[_pos]);
            Advance();
        }

        if (_pos < _input.Length)
        {
            Advance(); // skip closing '%'
        }

        return new Token(TokenType.VariableStart, sb.ToString(), startPos, line, col);
    }

    /// <summary>
    /// Column is set to 0 before the common increment, so the first character after a newline is
    /// column 1.
    /// </summary>
    private void Advance()
    {
        if (_pos < _input.Length && _input[_pos] == '\n')
        {
            _line++;
            _column = 0;
        }
        _pos++;
        _column++;
    }
}
