/*
 * Abstract base for expression nodes: each subclass computes a value and validates itself.
 */
namespace ExpressionParser.Model
{
    public abstract class ExpressionNode
    {
        public abstract object Calculate();

        public abstract bool Validate();
    }
}
