/*
 * Resolves an attribute id to a value, caching the result with the shared collector. A mapped
 * attribute is calculated from its ordered list of condition/calculation pairs. Each condition and
 * calculation is a string parsed and evaluated by a fresh ExpressionParser that shares this node's
 * attribute list, collector and values, so nested references resolve the same way. An unmapped id
 * returns its raw value from the values dictionary without any calculation. A missing result
 * becomes the "null" marker string from ExpNull.
 */
using Expression.Core.Model;
using ExpressionParser.Class;
using ExpressionParser.Exceptions;
using ExpressionParser.Extensions;
using ExpressionParser.Model.Factories;

namespace ExpressionParser.Model.ExpressionModels
{
    public class ExpId : ExpressionNode
    {
        private string id;
        private IDictionary<string, ValueWithType> valueWithTypes;
        private readonly AttributeValueCollector collector;
        private readonly List<MappedAttributeForParser> allAttributes;

        private readonly ExpFunctionFactory expFunctionFactory;

        // Variable to store the attributeId string for final ExpressionNode
        public ExpId(string id, IDictionary<string, ValueWithType> values, AttributeValueCollector collector,
            List<MappedAttributeForParser> attributeList, ExpFunctionFactory expFunctionFactory) //Factory instance
        {
            // Initialize attributeId and 
            this.id = id;
            this.valueWithTypes = values;
            this.collector = collector;
            this.allAttributes = attributeList;
            this.expFunctionFactory = expFunctionFactory;
        }

        public override object Calculate()
        {
            // A value the collector marks as already calculated is returned directly, so each
            // attribute's expressions are not evaluated again on later lookups.
            var attrValue = collector.GetAttributeValue(id);
            if (attrValue != null && attrValue.AlreadyCalculated)
                return attrValue.Value ?? new ExpNull().Calculate();

            var attribute = allAttributes.Find(attr => attr.AttributeId == id);

            // TryGetValue leaves value null on a miss, so an id that is neither mapped nor
            // supplied yields the "null" marker.
            if (attribute == null) //get from Values as the value without calc
            {
                valueWithTypes.TryGetValue(id, out ValueWithType value);
                return value?.GetValue() ?? new ExpNull().Calculate();
            }

            var expressions = attribute.ValueCalculationExpressions;

            dynamic actualValue = null;
            // The first expression whose condition is empty or true wins and ends the loop.
            // Example: with conditions false, false, true, the third TrueCalculation is used. If
            // every condition is false, only the last expression's FalseCalculation is evaluated.
            for (int x = 0; x < expressions.Count; x++)
            {
                var expression = expressions[x];
                try
                {
                    bool conditionBool = false;
                    if (string.IsNullOrEmpty(expression.Condition))
                    {
                        conditionBool = true;
                    }
                    else
                    {
                        dynamic conditionExpVal = GetExpressionValue(expression.Condition);
                        // If the condition evaluates to a string other than "true" or "false",
                        // Convert.ToBoolean throws, and the catch below reports it.
                        conditionBool = Convert.ToBoolean(conditionExpVal);
                    }

                    if (conditionBool)
                    {
                        actualValue = GetExpressionValue(expression.TrueCalculation);
                        break; // Exit the loop once the true branch is taken
                    }
                    else
                    {
                        if (x >= (expressions.Count - 1))
                        {
                            actualValue = GetExpressionValue(expression.FalseCalculation);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any parse or conversion failure is rethrown with the attribute id attached,
                    // keeping only the inner message.
                    throw new ExpressionSyntaxError("Error calculation value for " + id + " with error: " + ex.Message);
                }
            }

            // If nothing produced a value, for example an empty expression list or a calculation
            // returning null, the raw supplied value is used instead.
            if (actualValue == null)
            {
                valueWithTypes.TryGetValue(id, out ValueWithType valueWithType);
                actualValue = valueWithType?.Value;
            }

            // The result is recorded even when it is null.
            collector.AddAttributeValue(id, actualValue);

            return actualValue ?? new ExpNull().Calculate();
        }

        public override bool Validate()
        {
            // Only mapped attributes pass. An id present only in the values dictionary fails
            // validation, even though Calculate would return its raw value.
            return allAttributes.FirstOrDefault(attr => attr.AttributeId == id) != null;
        }

        private object GetExpressionValue(string expression)
        {
            // AttributeThisForCurrentExpression is set to this id, so the nested expression knows
            // which attribute it is calculating.
            var parser = new ExpressionParser(expFunctionFactory)
            {
                AllAttributes = allAttributes,
                AttributeThisForCurrentExpression = id,
                Collector = collector,
                AttributeValues = valueWithTypes
            };
            parser.ParseExpression(expression);
            return parser.GetCalculatedValue();
        }
    }
}
