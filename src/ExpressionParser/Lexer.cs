/*
 * Turns an expression string into tokens on demand, keeping one token of lookahead. Init reads the
 * first token. Eat checks the lookahead's kind, returns it and reads the next, so the parser
 * inspects tokens with GetCurrentToken and advances only through Eat. Patterns from
 * LexicalGrammar.Grammar are tried in order, the first match wins, and whitespace is skipped.
 */
using ExpressionParser.Constants;
using ExpressionParser.Exceptions;
using ExpressionParser.Model;

namespace ExpressionParser;

public class Lexer
{
    private int _cursor = 0;
    public int LastTokenStartPosition = 0;
    public int LastTokenEndPosition = 0;
    /// <summary>
    /// Counts tokens read, including the first one read by Init.
    /// </summary>
    public int CurrentTokenCount = 0;

    public Token GetCurrentToken()
    {
        return _lookahead;
    }

    public int GetCurrentCursorPosition()
    {
        return _cursor;
    }

    public void Init(string input)
    {
        _str = input;
        _lookahead = GetNextToken();
        CurrentTokenCount++;
    }

    private bool _hasMoreToken()
    {
        return _cursor < _str.Length;
    }

    public bool _isEOL()
    {
        return _cursor == _str.Length;
    }

    private Token GetNextToken()
    {
        if (!_hasMoreToken())
        {
            // End of input is a token kind of its own, so the parser tests for it instead of
            // reading the cursor.
            return new Token { TokenKind = TokenType.EndOfLine, Value = "eol" };
        }

        var str = _str.Substring(_cursor);
        int tokenStart = _cursor;
        foreach ((string type, var regex) in LexicalGrammar.Grammar)
        {
            string? tokenValue = _match(str, regex);
            if (tokenValue == null)
            {
                continue;
            }

            if (type == TokenType.Whitespace)
            {
                // Whitespace is consumed and lexing goes on, so the position fields only ever
                // describe real tokens.
                return GetNextToken();
            }

            LastTokenStartPosition = tokenStart;
            LastTokenEndPosition = _cursor;
            return new Token { TokenKind = type, Value = tokenValue };
        }

        LastTokenStartPosition = tokenStart;
        // The position in this message is 1-based, unlike LastTokenStartPosition.
        throw new ExpressionSyntaxError($"Unexpected syntax found at {_cursor + 1}");
    }

    private string? _match(string str, System.Text.RegularExpressions.Regex regex)
    {
        var matched = regex.Match(str);
        if (matched.Success)
        {
            _cursor += matched.Length;
            return matched.Value;
        }

        return null;
    }

    public Token? Eat(string type)
    {
        // Until Init runs, the lookahead is the placeholder Null token, so any Eat fails.
        if (_lookahead.TokenKind == TokenType.Null)
        {
            throw new ExpressionSyntaxError("Invalid Syntax");
        }

        if (_lookahead.TokenKind != type)
        {
            throw new ExpressionSyntaxError($"Invalid syntax. Expected type: {type}, but found {_lookahead.TokenKind} at position {LastTokenStartPosition}");
        }

        var token = _lookahead;
        _lookahead = GetNextToken();
        CurrentTokenCount++;
        return token;
    }

    private string _str = "";
    private Token _lookahead = new Token { TokenKind = TokenType.Null, Value = "null" };
}
