/*
 * Builds ExpFunction nodes on demand, so callers get function nodes without knowing about the rule
 * schema command service.
 */
using ExpressionParser.Model.ExpressionModels;
using RuleSchema.Core.Services;

namespace ExpressionParser.Model.Factories
{
    public class ExpFunctionFactory : IExpFunctionFactory
    {
        private readonly RuleSchemaCommandService ruleSchemaCommandService;

        public ExpFunctionFactory(RuleSchemaCommandService ruleSchemaCommandService)
        {
            this.ruleSchemaCommandService = ruleSchemaCommandService;
        }

        /// <summary>
        /// Each node gets the function id, its argument expression and the same command service
        /// instance given at construction.
        /// </summary>
        public ExpressionNode Create(string fnId, ExpressionNode exp)
        {
            return new ExpFunction(fnId, exp, ruleSchemaCommandService);
        }
    }
}
