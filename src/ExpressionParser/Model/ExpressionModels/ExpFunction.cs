using ExpressionParser.Extensions;
using RuleSchema.Commands;
using RuleSchema.Core.Services;

namespace ExpressionParser.Model.ExpressionModels
{
    /// <summary>
    /// Calls the endpoint named by functionId, then evaluates to its argument's value, or the null
    /// value when there is no argument. Nothing the endpoint returns is used.
    /// </summary>
    public class ExpFunction : ExpressionNode
    {
        private string functionId; // Variable to store function name
        private ExpressionNode expression; // Variable to store expression for the attributeId

        private readonly RuleSchemaCommandService _ruleSchemaCommandService;

        public ExpFunction(string fnId, ExpressionNode exp, RuleSchemaCommandService ruleSchemaCommandService)
        {
            functionId = fnId; // Initialize function name
            expression = exp; // Initialize expression
            _ruleSchemaCommandService = ruleSchemaCommandService;
        }

        public override object Calculate()
        {
            try
            {
                // Blocks until the call completes; failures are written to the console and
                // rethrown unchanged.
                _ruleSchemaCommandService.CallEndpoint(new CallEndpointCommand() {OperationId = functionId}).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Log errors and let the caller know the function failed
                Console.WriteLine(ex);
                throw;
            }

            return expression != null ? expression.Calculate() : new ExpNull().Calculate();
        }

        public override bool Validate()
        {
            // A call without an argument is valid.
            return expression == null || expression.Validate();
        }
    }
}
