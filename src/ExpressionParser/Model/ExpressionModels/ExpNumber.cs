namespace ExpressionParser.Model.ExpressionModels
{
    public class ExpNumber : ExpressionNode
    {
        private double value; // Variable to store number value

        public ExpNumber(double number)
        {
            value = number; // Initialize value property
        }

        public override object Calculate()
        {
            return value; // Return value for calculation
        }

        /// <summary>
        /// A number literal has no child nodes, so it is always valid.
        /// </summary>
        public override bool Validate()
        {
            return true;
        }
    }
}
