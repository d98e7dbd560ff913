/*
 * Leaf node wrapping a fixed boolean: Calculate returns it unchanged and Validate always passes,
 * having no children.
 */
namespace ExpressionParser.Model.ExpressionModels
{
    public class ExpBool:ExpressionNode
    {
        private bool Value;
        public ExpBool(bool value){
            Value = value;
        }
        public override object Calculate()
        {
            return Value;
        }

        public override bool Validate()
        {
            return true;
        }
    }
}
