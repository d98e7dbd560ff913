/*
 * Defines an abstract base with an attribute's identity, type, value and field settings, plus
 * lists of formulas for values and statuses. RuleConfiguration is its concrete form. Each
 * RuleFormula pairs a condition with true and false expressions and optional statuses.
 */
using System.Collections.Generic;
using AdvanceRule.Shared.Enums;
using AdvanceRule.Shared.Enums.ObritecAttribute;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace AdvanceRule.Entities.Rule
{
    /// <summary>
    /// The semicolon body adds no members and only makes the abstract base instantiable.
    /// </summary>
    public class RuleConfiguration : RuleConfigurationBase;
    
    public abstract class RuleConfigurationBase : BlocksRootEntityBase
    {
        public RuleConfigurationTypeEnum AttributeType { get; set; }
        public string AttributeId { get; set; }
        public string AttributeDescription { get; set; }
        public string AttributeCategoryId { get; set; }
        public List<PoolingStatusEnum> ObritecContractTypes { get; set; }
        public string AttributeDefaultValue { get; set; }
        public AttributeFieldTypeEnum FieldType { get; set; }
        public RuleValueTypeEnum ValueType { get; set; }
        
        /// <summary>
        /// These formula lists are not initialized here, so they stay null until set.
        /// </summary>
        public List<RuleFormula> ValueCalculations { get; set; }
        public List<RuleFormula> StatusCalculations { get; set; }
        
        public string SearchKeywords { get; set; }

        public string AttributeUid { get; set; }
        public bool IsEditable { get; set; }
        public string CustomDescription { get; set; }
    }


    public class RuleFormula
    {
        public string ItemId { get; set; }
        /// <summary>
        /// IsEnabledForNwp and IsGlobal both default to true, so a formula created without setting
        /// them has both flags true.
        /// </summary>
        public bool IsEnabledForNwp { get; set; } = true;
        public int Order { get; set; }
        public RuleTypeEnum ValidationType { get; set; }
        public string ConditionExpression { get; set; }
        public string TrueExpression { get; set; }
        public string FalseExpression { get; set; }
        /// <summary>
        /// Both statuses are nullable, so a formula may leave either one unset.
        /// </summary>
        public AttributeFormulaStatusEnum? TrueStatus { get; set; }
        public AttributeFormulaStatusEnum? FalseStatus { get; set; }
        public List<PoolingStatusEnum> ObritecContractTypes { get; set; }
        public bool IsGlobal { get; set; } = true;
    }
}
