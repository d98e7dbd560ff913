/*
 * Parses one attribute formula into a tree of expression nodes and checks that the formulas of
 * related attributes never refer back to each other. ParseExpression strips an optional assignment
 * prefix and hands the rest to the Lexer. It then descends through logical, comparison, additive,
 * multiplicative and factor levels, and each level reads tokens through the lexer's one-token
 * lookahead. Identifiers met while parsing are recorded, and CheckDependency later walks them by
 * parsing each referenced attribute's formulas with a fresh parser. GetCalculatedValue and
 * IsValidParsedExpression act on the tree left by the last ParseExpression call, so that call must
 * come first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Expression.Core.Model;
using ExpressionParser.Class;
using ExpressionParser.Exceptions;
using ExpressionParser.Model;
using ExpressionParser.Model.ExpressionModels;
using ExpressionParser.Model.Factories;

namespace ExpressionParser;

public class ExpressionParser
{
    private readonly ExpFunctionFactory _expFunctionFactory;
    private string _statement;
    private readonly Lexer _lexer;
    /// <summary>
    /// Name of the attribute whose formula is being parsed. It stands in for "this", and it is the
    /// only assignment target allowed besides x and X.
    /// </summary>
    public string AttributeThisForCurrentExpression;
    public List<MappedAttributeForParser> AllAttributes { get; init; }

    /// <summary>
    /// Root of the tree built by the last parse. It stays null when the input was null or empty.
    /// </summary>
    private ExpressionNode? _parsedExpression;
    /// <summary>
    /// Every identifier node created during parsing is given a reference to this same dictionary
    /// and to Collector.
    /// </summary>
    public IDictionary<string, ValueWithType?> AttributeValues;
    /// <summary>
    /// Every identifier and every "this" reference, in parse order with duplicates kept.
    /// CheckDependency walks only what this list holds.
    /// </summary>
    private List<string> ListOfIds { get; set; }
    public AttributeValueCollector Collector;


    public ExpressionParser(ExpFunctionFactory expFunctionFactory)
    {
        _expFunctionFactory = expFunctionFactory;
        _statement = "";
        _lexer = new Lexer();
        AllAttributes = [];
        AttributeThisForCurrentExpression = "";
        ListOfIds = [];
        AttributeValues = new Dictionary<string, ValueWithType?>();
        Collector = new AttributeValueCollector();
    }

    public void ParseExpression(string expr)
    {
        if (string.IsNullOrEmpty(expr))
        {
            return;
        }
        var newExpr = "";
        // Matches a single "=" that is not part of "==", "<=", ">=" or "!=". It only matches where
        // the rest of the text holds whole quoted strings, so an "=" inside quotes is never split
        // on. For "x = a == 1" the split gives "x " and " a == 1".
        var equalRegex = @"(?<![=<>!])=(?!=)(?=(?:[^""']|""[^""]*""|'[^']*')*$)";
        var parts = Regex.Split(expr, equalRegex);
        if (parts.Length == 2)
        {
            var partFirst = parts[0].Trim();
            // The left side of an assignment must be x, X or the current attribute's name;
            // anything else, like a second "=", is rejected.
            if (partFirst != "x" && partFirst != "X" && partFirst != AttributeThisForCurrentExpression)
            {
                throw new ExpressionSyntaxError("Only assignment to \"" + AttributeThisForCurrentExpression + "\" is allowed.");
            }

            newExpr = parts[1].Trim();
        }
        else if (parts.Length > 2)
        {
            throw new ExpressionSyntaxError("Only assignment to \"" + AttributeThisForCurrentExpression + "\" is allowed.");
        }
        else
        {
            // With no assignment, the whole text is the expression.
            newExpr = expr;
        }
        _statement = newExpr;
        _lexer.Init(_statement);
        _parsedExpression = Program();
    }

    /**
     * Entry point of our parsing program
     */
    private ExpressionNode Program()
    {
        var e = ParseLogicalExpression();
        // The whole input must be consumed; a leftover token such as the ")" in "a + b)" is
        // reported with its start position.
        if (_lexer.GetCurrentToken().TokenKind != TokenType.EndOfLine)
        {
            throw new ExpressionSyntaxError($"Unexpected {_lexer.GetCurrentToken().Value} at position {_lexer.LastTokenStartPosition}");
        }
        return e;
    }

    /**
     * Parse Term like : Ex. accounts.balance > 1000 || not (accounts.balance <= 500)
     */
    private ExpressionNode ParseLogicalExpression()
    {
        // Logical operators have the lowest precedence and share one level, folded left to right,
        // so "a && b || c" becomes ((a && b) || c).
        var left = ParseComparisonExpression();

        while (_lexer.GetCurrentToken().TokenKind == TokenType.LogicalOperator)
        {
            var op = _lexer.GetCurrentToken().Value;
            _lexer.Eat(TokenType.LogicalOperator);
            var right = ParseComparisonExpression();
            left = new ExpLogicalOperation(left, right, op);
        }
        return left;
    }

    private ExpressionNode ParseComparisonExpression()
    {
        // Comparisons bind tighter than logical operators and also fold left, so "a < b < c"
        // builds ((a < b) < c).
        var e1 = ParseArithmeticExpression();
        while (_lexer.GetCurrentToken().TokenKind == TokenType.ComparisionOperator)
        {
            var op = _lexer.GetCurrentToken().Value;
            _lexer.Eat(TokenType.ComparisionOperator);
            var e2 = ParseArithmeticExpression();
            e1 = new ExpComparisionOperation(e1, e2, op);
        }

        return e1;
    }

    private ExpressionNode ParseArithmeticExpression()
    {
        var node = ParseTerm();
        // Only + and - are taken here, which leaves * and / to ParseTerm at a higher precedence.
        // "1 - 2 - 3" builds ((1 - 2) - 3).
        while (_lexer.GetCurrentToken().TokenKind == TokenType.ArithmeticOperator && (_lexer.GetCurrentToken().Value == "+" || _lexer.GetCurrentToken().Value == "-"))
        {
            var token = _lexer.GetCurrentToken();
            _lexer.Eat(TokenType.ArithmeticOperator);
            var newNode = ParseTerm();
            node = new ExpArithmeticOperation(node, newNode, token.Value);
        }

        return node;
    }

    private ExpressionNode ParseTerm()
    {
        var node = ParseFactor();
        // Folds * and / left to right over factors, so "8 / 4 / 2" builds ((8 / 4) / 2).
        while (_lexer.GetCurrentToken().TokenKind == TokenType.ArithmeticOperator && (_lexer.GetCurrentToken().Value == "*" || _lexer.GetCurrentToken().Value == "/"))
        {
            var token = _lexer.GetCurrentToken();
            _lexer.Eat(TokenType.ArithmeticOperator);
            var newNode = ParseFactor();
            node = new ExpArithmeticOperation(node, newNode, token.Value);
        }

        return node;
    }

    private ExpressionNode ParseFactor()
    {
        var token = _lexer.GetCurrentToken();
        switch (token.TokenKind)
        {
            case TokenType.Number:
                var numberWhole = _lexer.GetCurrentToken().Value;
                var numberDecimal = "";
                _lexer.Eat(TokenType.Number);
                // A decimal arrives as whole part, Dot and fraction part. They are joined and
                // parsed with the invariant culture, so "3.25" gives 3.25 whatever the machine
                // locale. A dot with no number after it is an error.
                if (_lexer.GetCurrentToken().TokenKind == TokenType.Dot)
                {
                    _lexer.Eat(TokenType.Dot);
                    if (_lexer.GetCurrentToken().TokenKind != TokenType.Number)
                    {
                        throw new ExpressionSyntaxError($"Invalid Number input at {_lexer.LastTokenStartPosition}");
                    }

                    numberDecimal = _lexer.GetCurrentToken().Value;
                    _lexer.Eat(TokenType.Number);
                }

                return new ExpNumber(double.Parse(numberWhole + (numberDecimal.Length == 0 ? "" : "." + numberDecimal), CultureInfo.InvariantCulture));
            case TokenType.String:
                var text = _lexer.GetCurrentToken().Value;
                _lexer.Eat(TokenType.String);
                return new ExpString(text);
            case TokenType.Boolean:
                var boolean = _lexer.GetCurrentToken().Value;
                _lexer.Eat(TokenType.Boolean);
                // Any boolean token other than exactly "true" yields false.
                return new ExpBool(boolean == "true");
            case TokenType.Id:
                var id = _lexer.GetCurrentToken().Value;
                _lexer.Eat(TokenType.Id);
                // Recorded so that CheckDependency can follow this reference.
                ListOfIds.Add(id);
                return new ExpId(id, AttributeValues,Collector, AllAttributes, _expFunctionFactory);
            case TokenType.Function:
                var funcName = _lexer.GetCurrentToken().Value;
                _lexer.Eat(TokenType.Function);
                ExpressionNode? exp = null;
                // A call takes at most one argument expression. With nothing before the closing
                // bracket, the factory receives null.
                if (_lexer.GetCurrentToken().TokenKind != TokenType.RightBracket)
                {
                    exp = ParseLogicalExpression();
                }

                _lexer.Eat(TokenType.RightBracket);
                // The function token's last character is dropped to form the name passed to the
                // factory, so a token "sum(" gives "sum".
                return _expFunctionFactory.Create(funcName.Substring(0, funcName.Length - 1), exp);
            case TokenType.This:
                _lexer.Eat(TokenType.This);
                // "this" resolves to the current attribute's name and is recorded like any other
                // identifier.
                ListOfIds.Add(AttributeThisForCurrentExpression);
                return new ExpId(AttributeThisForCurrentExpression, AttributeValues, Collector, AllAttributes, _expFunctionFactory);
            case TokenType.LeftBracket:
                _lexer.Eat(TokenType.LeftBracket);
                var exp1 = ParseLogicalExpression();
                _lexer.Eat(TokenType.RightBracket);
                return exp1;
            case TokenType.UnaryOperator:
                // The operator's text is not kept. The node wraps only the next factor, so a unary
                // operator binds tighter than any binary one.
                _lexer.Eat(TokenType.UnaryOperator);
                var factor = ParseFactor();
                return new ExpUnary(factor);
            case TokenType.NullValue:
                _lexer.Eat(TokenType.NullValue);
                return new ExpNull();
            default:
                // A token that cannot start a factor, such as a stray operator, ends parsing with
                // a plain Exception rather than ExpressionSyntaxError.
                throw new Exception($"Unexpected token: {token.Value} at {_lexer.LastTokenStartPosition}");
        }
    }

    public object GetCalculatedValue()
    {
        // When nothing was parsed, an ExpNull node is stored and evaluated in its place.
        if (_parsedExpression == null)
        {
            _parsedExpression = new ExpNull();
        }

        return _parsedExpression.Calculate();
    }

    public bool IsValidParsedExpression()
    {
        // An expression that was never parsed counts as valid.
        return _parsedExpression == null || _parsedExpression.Validate();
    }

    public void CheckDependency()
    {
        // The set holds the chain of attributes on the path being walked. Seeding it with the
        // current attribute makes any path that leads back to it throw.
        var dependencyMap = new HashSet<string>();
        dependencyMap.Add(AttributeThisForCurrentExpression);
        foreach (var id in ListOfIds)
        {
            _checkDependencyForAttr(id, dependencyMap);
        }
    }

    private void _checkDependencyForAttr(string attr, HashSet<string> dependencyMap)
    {
        // Reaching an attribute already on the path means a cycle, for example A uses B while B
        // uses A.
        if (dependencyMap.Contains(attr))
        {
            throw new ExpressionSyntaxError(attr + " is a circular dependency.");
        }

        var mappedAttributeForParser = AllAttributes.Find(el => el.AttributeId == attr);
        // An identifier with no matching attribute ends the walk on that branch.
        if (mappedAttributeForParser == null)
        {
            return;
        }

        dependencyMap.Add(attr);

        // The condition, true and false formulas of every calculation entry are all checked. Null
        // or empty ones parse to nothing and add no references.
        var calcExpression = mappedAttributeForParser.ValueCalculationExpressions
            .Select(calc =>
            {
                List<string> list = [calc.Condition, calc.TrueCalculation, calc.FalseCalculation];
                return list;
            }).SelectMany(list => list).ToList();

        if (calcExpression == null)
        {
            return;
        }

        foreach (var s in calcExpression)
        {
            // A fresh parser per formula keeps its identifier list separate, treats the checked
            // attribute as "this", and shares the attribute list.
            var exParser = new ExpressionParser(_expFunctionFactory) { AllAttributes = AllAttributes, AttributeThisForCurrentExpression = attr };
            try
            {
                exParser.ParseExpression(s);
            }
            catch (Exception ex)
            {
                // A parse failure is rethrown naming the attribute and the formula, with the inner
                // message kept.
                throw new ExpressionSyntaxError($"Parsing Error calculation expression of \"{attr}\" for expression: \"{s}\" with message: \"{ex.Message}\"");
            }

            foreach (var newAttr in exParser.ListOfIds)
            {
                _checkDependencyForAttr(newAttr, dependencyMap);
            }
        }

        // Removing the attribute once its branch is done lets another path reach it without a
        // false cycle. If A uses B and C and both use D, D is checked twice but not flagged.
        dependencyMap.Remove(attr);
    }
}
