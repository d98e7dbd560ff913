/*
 * Groups an attribute id, default value and value type with a list of conditional calculations.
 */
using System.Collections.Generic;
using AdvanceRule.Shared.Enums.ObritecAttribute;

namespace Expression.Core.Model
{
    public class MappedAttributeForParser
    {
        public string?         AttributeId               { get; set; }
        public string?         AttributeDefaultValue     { get; set; }
        public RuleValueTypeEnum   ValueType             { get; set; }

        /// <summary>
        /// Nullable, so a mapped attribute can carry no calculation list at all.
        /// </summary>
        public List<AttributeCalculation>?
          ValueCalculationExpressions                    { get; set; }
    }
}
