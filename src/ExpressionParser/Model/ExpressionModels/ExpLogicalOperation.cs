/*
 * Combines two child results with || or &&. Both sides are always calculated before they are
 * combined, so the right side runs even when the left side alone decides the result.
 */
using ExpressionParser.Exceptions;

namespace ExpressionParser.Model.ExpressionModels
{
    public class ExpLogicalOperation : ExpressionNode
    {
        private ExpressionNode leftNode;
        private ExpressionNode rightNode;
        private string logicalOperator;

        public ExpLogicalOperation(ExpressionNode left, ExpressionNode right, string op)
        {
            leftNode = left;
            rightNode = right;
            logicalOperator = op;
        }

        public override object Calculate()
        {
            try
            {
                var leftValue = leftNode.Calculate();
                var rightValue = rightNode.Calculate();

                // The "null" marker from ExpNull counts as false. Other strings must read "true"
                // or "false", and numbers count as true when nonzero. Example: 0 && 5 gives false
                // && true, which is false.
                dynamic logLeftValue = leftValue is String left ? (left == "null" ? false : leftValue) : leftValue; 
                dynamic logRightValue = rightValue is String right ? (right == "null" ? false : rightValue) : rightValue;
                
                var logLeft = Convert.ToBoolean(logLeftValue);
                var logRight = Convert.ToBoolean(logRightValue);

                return logicalOperator switch
                {
                    "||" => logLeft || logRight,
                    "&&" => logLeft && logRight,
                    _ => throw new Exception("Invalid logical operation"),
                };
            }
            catch (InvalidCastException)
            {
                // A value that cannot be converted to bool is reported with a message that both
                // sides must be boolean.
                throw new Exception("Both side of a logical operation must return true or false");
            }
        }

        public override bool Validate()
        {
            return leftNode.Validate() && rightNode.Validate();
        }
    }
}
