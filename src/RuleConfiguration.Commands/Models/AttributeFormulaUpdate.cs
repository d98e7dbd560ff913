/*
 * Describes one value calculation of an attribute formula: its order, rule type, a condition with
 * true and false expressions, a status for each branch, and the contract types it applies to.
 */
using System.Collections.Generic;
using AdvanceRule.Shared.Enums;
using AdvanceRule.Shared.Enums.ObritecAttribute;

namespace RuleConfiguration.Commands.Models
{
    public class AttributeFormulaUpdate
    {
        public string ItemId { get; set; }

        public int Order { get; set; }

        public RuleTypeEnum ValidationType { get; set; }

        public string ConditionExpression { get; set; }

        public string TrueExpression { get; set; }

        public string FalseExpression { get; set; }

        /// <summary>
        /// Both statuses are nullable, so a branch may carry no status and readers must handle
        /// null.
        /// </summary>
        public AttributeFormulaStatusEnum? TrueStatus { get; set; }

        public AttributeFormulaStatusEnum? FalseStatus { get; set; }
        
        public List<PoolingStatusEnum> ObritecContractTypes { get; set; }
    }
}
