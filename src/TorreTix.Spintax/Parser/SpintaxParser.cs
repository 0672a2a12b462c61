/*
 * Builds the node tree from the lexer's token list by recursive descent over a shared cursor.
 * ParseSequence collects text and variables until it meets a token that ends an option. An opening
 * brace hands off to ParseSpinGroup, which reads pipe-separated options, or, after if:, a
 * conditional with a true branch and an optional false branch. Parsing is lenient: missing closing
 * braces are accepted and tokens out of place are skipped. Only nesting beyond the depth limit
 * throws.
 */
using TorreTix.Spintax.Lexer;
using TorreTix.Spintax.Parser.Ast;

namespace TorreTix.Spintax.Parser;

public class SpintaxParser
{
    /// <summary>
    /// Counts conditionals as well as spin groups; the 65th nested opening brace throws.
    /// </summary>
    public const int MaxNestingDepth = 64;

    private List<Token> _tokens = new();
    private int _pos;
    private int _nestingDepth;

    /// <summary>
    /// Resets cursor and depth, so one parser instance can be reused, including after a thrown
    /// exception.
    /// </summary>
    public DocumentNode Parse(List<Token> tokens)
    {
        _tokens = tokens;
        _pos = 0;
        _nestingDepth = 0;
        var doc = new DocumentNode();
        ParseSequence(doc.Children, isTopLevel: true);
        return doc;
    }

    private void ParseSequence(List<SpintaxNode> nodes, bool isTopLevel)
    {
        while (_pos < _tokens.Count)
        {
            var token = _tokens[_pos];

            switch (token.Type)
            {
                case TokenType.Text:
                    nodes.Add(new TextNode
                    {
                        Text = token.Value,
                        Position = token.Position,
                        Line = token.Line,
                        Column = token.Column
                    });
                    _pos++;
                    break;

                case TokenType.VariableStart:
                    nodes.Add(new VariableNode
                    {
                        Name = token.Value,
                        Position = token.Position,
                        Line = token.Line,
                        Column = token.Column
                    });
                    _pos++;
                    break;

                case TokenType.OpenBrace:
                    nodes.Add(ParseSpinGroup());
                    break;

                case TokenType.CloseBrace:
                case TokenType.Pipe:
                case TokenType.ConditionalArrow:
                    // At top level a stray }, | or > is kept as a text node holding that
                    // character.
                    if (isTopLevel) goto case TokenType.Text; // stray at top level: keep as text
                    // Inside an option the token is left unconsumed for the caller, which decides
                    // whether it starts another option or closes the group.
                    return; // End of option / group, or next option

                case TokenType.EndOfInput:
                    return;

                // Weights, conditional starts and equals signs found outside their expected place
                // are dropped.
                default:
                    _pos++;
                    break;
            }
        }
    }

    private SpintaxNode ParseSpinGroup()
    {
        var openToken = _tokens[_pos];
        _pos++; // Skip '{'
        _nestingDepth++;

        if (_nestingDepth > MaxNestingDepth)
        {
            throw new SpintaxParseException(
                $"Spintax nesting exceeds hard limit of {MaxNestingDepth}. Reduce {{...}} depth.",
                openToken.Position, openToken.Line, openToken.Column);
        }

        // An if: right after the brace makes this a conditional instead of a spin group; it still
        // counts toward the depth.
        if (_pos < _tokens.Count && _tokens[_pos].Type == TokenType.ConditionalStart)
        {
            var conditional = ParseConditional(openToken);
            _nestingDepth--;
            return conditional;
        }

        var group = new SpinGroupNode
        {
            Position = openToken.Position,
            Line = openToken.Line,
            Column = openToken.Column,
            NestingDepth = _nestingDepth
        };

        // A group always gets at least one option, so {} yields one empty option.
        group.Options.Add(ParseOption());

        while (_pos < _tokens.Count && _tokens[_pos].Type == TokenType.Pipe)
        {
            _pos++;
            group.Options.Add(ParseOption());
        }

        // A missing closing brace is tolerated; the group then ends wherever its last option
        // stopped.
        if (_pos < _tokens.Count && _tokens[_pos].Type == TokenType.CloseBrace)
        {
            _pos++;
        }

        _nestingDepth--;
        return group;
    }

    private OptionNode ParseOption()
    {
        // The start token supplies the option's position; an empty option, such as the first one
        // in {|a}, has no children.
        var startToken = _pos < _tokens.Count ? _tokens[_pos] : _tokens[^1];

        if (_pos < _tokens.Count && _tokens[_pos].Type == TokenType.WeightPercent)
        {
            var weightToken = _tokens[_pos];
            _pos++;
            // Digits that do not fit in an int give a weight of 0.
            var weight = int.TryParse(weightToken.Value, out var w) ? w : 0;

            var option = new WeightedOptionNode
            {
                WeightPercent = weight,
                Position = weightToken.Position,
                Line = weightToken.Line,
                Column = weightToken.Column
            };
            ParseSequence(option.Children, isTopLevel: false);
            return option;
        }

        var plainOption = new OptionNode
        {
            Position = startToken.Position,
            Line = startToken.Line,
            Column = startToken.Column
        };
        ParseSequence(plainOption.Children, isTopLevel: false);
        return plainOption;
    }

    /// <summary>
    /// For {if:lang=en&gt;Hi|Bye} this reads variable lang and value en, then Hi as the true branch
    /// and Bye as the false one. Each header part is optional and defaults to empty, and text is
    /// taken as is, spaces included.
    /// </summary>
    private ConditionalNode ParseConditional(Token openToken)
    {
        _pos++; // Skip 'if:'

        var variable = "";
        if (_pos < _tokens.Count && _tokens[_pos].Type == TokenType.Text)
        {
            variable = _tokens[_pos].Value;
            _pos++;
        }

        if (_pos < _tokens.Count && _tokens[_pos].Type == TokenType.Equals)
        {
            _pos++;
        }

        var value = "";
        if (_pos < _tokens.Count && _tokens[_pos].Type == TokenType.Text)
        {
            value = _tokens[_pos].Value;
            _pos++;
        }

        if (_pos < _tokens.Count && _tokens[_pos].Type == TokenType.ConditionalArrow)
        {
            _pos++;
        }

        var conditional = new ConditionalNode
        {
            Variable = variable,
            Value = value,
            Position = openToken.Position,
            Line = openToken.Line,
            Column = openToken.Column
        };

        ParseSequence(conditional.TrueOption.Children, isTopLevel: false);

        // Without a pipe the false branch stays empty.
        if (_pos < _tokens.Count && _tokens[_pos].Type == TokenType.Pipe)
        {
            _pos++;
            ParseSequence(conditional.FalseOption.Children, isTopLevel: false);
        }

        if (_pos < _tokens.Count && _tokens[_pos].Type == TokenType.CloseBrace)
        {
            _pos++;
        }

        return conditional;
    }
}
