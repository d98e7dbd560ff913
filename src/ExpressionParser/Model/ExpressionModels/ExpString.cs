namespace ExpressionParser.Model.ExpressionModels
{
    public class ExpString : ExpressionNode
    {
        private string value; // Variable to store string value

        public ExpString(string value)
        {
            this.value = value; // Initialize value property
        }

        /// <summary>
        /// Once calculated, the text "null" cannot be told apart from an ExpNull result.
        /// </summary>
        public override object Calculate()
        {
            return value; // Return value for calculation
        }

        public override bool Validate()
        {
            return true;
        }
    }
}
