/*
 * Contract for building an expression node from a function id and an argument expression.
 */
namespace ExpressionParser.Model
{
    public interface IExpFunctionFactory
    {
        ExpressionNode Create(string fnId, ExpressionNode exp);
    }
}
