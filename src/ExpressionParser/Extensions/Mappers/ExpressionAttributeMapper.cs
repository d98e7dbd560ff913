/*
 * Maps both rule-configuration kinds onto MappedAttributeForParser. It copies the id, default
 * value and value type, and turns each calculation into a condition, true and false expression
 * triple sorted by Order. The OrganizationRuleConfiguration overload first filters the
 * calculations by IsGlobal and IsEnabledForNwp.
 */
using AdvanceRule.Entities.Rule;
using ExpressionParser.Model;
using Expression.Core.Model;
using System;
using System.Linq;

namespace ExpressionParser.Extensions.Mappers
{
    using AdvanceRule.Entities.Rule;

    public static class ExpressionAttributeMapper
    {
        public static MappedAttributeForParser MapAttributeForParser(this RuleConfiguration attribute)
        {
            var item = new MappedAttributeForParser();
            item.AttributeId=attribute.AttributeId;
            item.AttributeDefaultValue=attribute.AttributeDefaultValue;
            item.ValueType=attribute.ValueType;
            // OrderBy is stable, so calculations with equal Order keep their source order. ToList
            // builds the list now instead of deferring the query.
            item.ValueCalculationExpressions=attribute.ValueCalculations.OrderBy(x=>x.Order).Select(calc => new AttributeCalculation
            {
                Condition = calc.ConditionExpression,
                TrueCalculation = calc.TrueExpression,
                FalseCalculation = calc.FalseExpression,
            })
                .ToList();

            return item;
        }

        public static MappedAttributeForParser MapAttributeForParser(this OrganizationRuleConfiguration attribute)
        {
            var item = new MappedAttributeForParser();
            item.AttributeId = attribute.AttributeId;
            item.AttributeDefaultValue = attribute.AttributeDefaultValue;
            item.ValueType = attribute.ValueType;
            // A non-global calculation always passes. A global one passes only when
            // IsEnabledForNwp is true; for example, a global calculation with IsEnabledForNwp
            // false is dropped.
            var calcs=attribute.ValueCalculations.Where(x=>x.IsGlobal==false|| x.IsEnabledForNwp==true).ToList();
            item.ValueCalculationExpressions = calcs.OrderBy(x => x.Order).Select(calc => new AttributeCalculation
            {
                Condition = calc.ConditionExpression,
                TrueCalculation = calc.TrueExpression,
                FalseCalculation = calc.FalseExpression,
            })
                .ToList();

            return item;
        }
    }

}
