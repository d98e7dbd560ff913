namespace ExpressionParser.Constants;

using System.Collections.Generic;
using System.Text.RegularExpressions;

public static partial class LexicalGrammar
{
    public static readonly List<(string type, Regex regex)> Grammar = new()
    {
        ("WHITESPACE", WhitespaceRegex()),
        ("STRING", DoubleQuoteStringRegex()),
        ("STRING", SingleQuoteStringRegex()),
        ("NUMBER", NumberRegex()),
        ("DOT", DotRegex()),
        ("BOOLEAN", BooleanRegex()),
        ("ARITHOP", ArithmeticOperatorRegex()),
        ("COMPROP", ComparisionOperatorRegex()),
        ("LOGICOP", LogicalOperatorRegex()),
        ("UNARYOP", UnaryOperatorRegex()),
        ("ASSIGNOP", AssignmentOperatorRegex()),
        ("NULLVALUE", NullValueRegex()),
        ("THIS", ThisRegex()),
        ("FUNCTION",FunctionRegex()),
        ("ID", IdRegex()),
        ("LBR", LeftBracketRegex()),
        ("RBR", RightBracketRegex()),
    };

    [GeneratedRegex(@"^\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"^""[^""]*""")]
    private static partial Regex DoubleQuoteStringRegex();

    [GeneratedRegex(@"^'[^']*'")]
    private static partial Regex SingleQuoteStringRegex();

    [GeneratedRegex(@"^\d+")]
    private static partial Regex NumberRegex();

    [GeneratedRegex(@"^(true|false)\b")]
    private static partial Regex BooleanRegex();

    [GeneratedRegex(@"^\.")]
    private static partial Regex DotRegex();

    [GeneratedRegex(@"^[+\-*/]")]
    private static partial Regex ArithmeticOperatorRegex();

    [GeneratedRegex(@"^(==|<=|>=|!=|>|<)")]
    private static partial Regex ComparisionOperatorRegex();

    [GeneratedRegex(@"^(Null|NULL|null)\b")]
    private static partial Regex NullValueRegex();

    [GeneratedRegex(@"^(&&|\|\|)")]
    private static partial Regex LogicalOperatorRegex();

    [GeneratedRegex(@"^!")]
    private static partial Regex UnaryOperatorRegex();

    [GeneratedRegex(@"^(?<![=])=(?![=])")]
    private static partial Regex AssignmentOperatorRegex();

    [GeneratedRegex(@"^\b(X|x)\b")]
    private static partial Regex ThisRegex();

    [GeneratedRegex(@"^[a-zA-Z_][a-zA-Z0-9_]*\b")]
    private static partial Regex IdRegex();

    [GeneratedRegex(@"^[a-zA-Z_][a-zA-Z0-9_]*\s*\(")]
    private static partial Regex FunctionRegex();

    [GeneratedRegex(@"^\(")]
    private static partial Regex LeftBracketRegex();

    [GeneratedRegex(@"^\)")]
    private static partial Regex RightBracketRegex();
}
