/*
 * Carries what is needed to save a variable: its item id, id, description, optional attribute type
 * and contract type list.
 */
using System.Collections.Generic;
using AdvanceRule.Shared.Enums;
using AdvanceRule.Shared.Enums.ObritecAttribute;

namespace RuleConfiguration.Commands
{
    public class SaveVariableCommand
    {
        public string VariableItemId { get; set; }

        /// <summary>
        /// Nullable, so a request may leave the attribute type unset.
        /// </summary>
        public RuleConfigurationTypeEnum? AttributeType { get; set; }

        public string VariableId { get; set; }

        public string VariableDescription { get; set; }

        public List<PoolingStatusEnum> ObritecContractTypes { get; set; }
    }
}
