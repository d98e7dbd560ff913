/*
 * Defines the lexical rules for expression text as a list of token-type and regex pairs, with each
 * regex compiled by the source generator. Every pattern starts with ^, so it matches only at the
 * very start of the string it is given.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ExpressionParser.Model;

namespace ExpressionParser.Constants;

public static partial class LexicalGrammar
{
    /// <summary>
    /// The keyword rules (Boolean, NullValue, This) and FunctionRegex come before IdRegex, which
    /// would also match words like true, null, x or a name followed by a bracket. Under first-match
    /// scanning, this order decides which token type wins.
    /// </summary>
    public static readonly List<(string type, Regex regex)> Grammar = new()
    {
        (TokenType.Whitespace, WhitespaceRegex()),
        (TokenType.String, DoubleQuoteStringRegex()),
        (TokenType.String, SingleQuoteStringRegex()),
        (TokenType.Number, NumberRegex()),
        (TokenType.Dot, DotRegex()),
        (TokenType.Boolean, BooleanRegex()),
        (TokenType.ArithmeticOperator, ArithmeticOperatorRegex()),
        (TokenType.ComparisionOperator, ComparisionOperatorRegex()),
        (TokenType.LogicalOperator, LogicalOperatorRegex()),
        (TokenType.UnaryOperator, UnaryOperatorRegex()),
        (TokenType.AssignmentOperator, AssignmentOperatorRegex()),
        (TokenType.NullValue, NullValueRegex()),
        (TokenType.This, ThisRegex()),
        (TokenType.Function,FunctionRegex()),
        (TokenType.Id, IdRegex()),
        (TokenType.LeftBracket, LeftBracketRegex()),
        (TokenType.RightBracket, RightBracketRegex()),
    };

    [GeneratedRegex(@"^\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"^""[^""]*""")]
    private static partial Regex DoubleQuoteStringRegex();

    [GeneratedRegex(@"^'[^']*'")]
    private static partial Regex SingleQuoteStringRegex();

    /// <summary>
    /// Only digits match, so 1.5 comes out as Number, Dot, Number rather than as one token.
    /// </summary>
    [GeneratedRegex(@"^\d+")]
    private static partial Regex NumberRegex();

    [GeneratedRegex(@"^(true|false)\b")]
    private static partial Regex BooleanRegex();

    [GeneratedRegex(@"^\.")]
    private static partial Regex DotRegex();

    [GeneratedRegex(@"^[+\-*/]")]
    private static partial Regex ArithmeticOperatorRegex();

    /// <summary>
    /// The two-character operators come first in the alternation so that &lt;= is not cut short to
    /// &lt;.
    /// </summary>
    [GeneratedRegex(@"^(==|<=|>=|!=|>|<)")]
    private static partial Regex ComparisionOperatorRegex();

    [GeneratedRegex(@"^(Null|NULL|null)\b")]
    private static partial Regex NullValueRegex();

    [GeneratedRegex(@"^(&&|\|\|)")]
    private static partial Regex LogicalOperatorRegex();

    [GeneratedRegex(@"^!")]
    private static partial Regex UnaryOperatorRegex();

    /// <summary>
    /// The negative lookahead keeps this rule from matching the first = of ==.
    /// </summary>
    [GeneratedRegex(@"^(?<![=])=(?![=])")]
    private static partial Regex AssignmentOperatorRegex();

    /// <summary>
    /// The \b after X means only a standalone X or x matches, so xValue does not count as This.
    /// </summary>
    [GeneratedRegex(@"^\b(X|x)\b")]
    private static partial Regex ThisRegex();

    [GeneratedRegex(@"^[a-zA-Z_][a-zA-Z0-9_]*\b")]
    private static partial Regex IdRegex();

    /// <summary>
    /// The name, any spaces and the opening parenthesis match together, so "sum (" becomes one
    /// Function token that includes the bracket.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z_][a-zA-Z0-9_]*\s*\(")]
    private static partial Regex FunctionRegex();

    [GeneratedRegex(@"^\(")]
    private static partial Regex LeftBracketRegex();

    [GeneratedRegex(@"^\)")]
    private static partial Regex RightBracketRegex();
}
