/*
 * Stands for a null value as the string "null". Other nodes check for this string, for example as
 * false.
 */
namespace ExpressionParser.Model.ExpressionModels
{
    public class ExpNull : ExpressionNode
    {
        public override object Calculate()
        {
            return "null";
        }

        public override bool Validate()
        {
            return true;
        }
    }
}
