/*
 * Pairs a string value with a Type property of type ValueType describing it.
 */
namespace ExpressionParser.Model;

public class ValueWithType
{
    public string Value { get; set; }

    public ValueType Type { get; set; }
}
