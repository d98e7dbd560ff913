/*
 * Pairs a nullable value with a flag, false by default, marking calculation.
 */
namespace ExpressionParser.Model
{
    public class AttributeCalculatedValue
    {
        public object? Value { get; set; }

        public bool AlreadyCalculated { get; set; } = false;
    }
}
