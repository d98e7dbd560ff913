/*
 * Holds per-attribute editable flags and contract types for one network partner number, plus two
 * flags for using the global contract type and editable configurations.
 */
using System.Collections.Generic;
using AdvanceRule.Shared.Enums;

namespace RuleConfiguration.Commands
{
    public class UpdateAttributesConfigurationCommand
    {
        public List<AttributeConfigurationPayload> Configurations { get; set; }
        
        public string NetworkPartnerNr { get; set; }
        
        public bool UseGlobalContractTypeConfigurations { get; set; }
        
        public bool UseGlobalEditableConfigurations { get; set; }
    }

    /// <summary>
    /// One list entry: an attribute item id with its editable flag and contract types.
    /// </summary>
    public class AttributeConfigurationPayload
    {
        public string AttributeItemId { get; set; }

        public bool IsEditable { get; set; }

        public List<PoolingStatusEnum> ObritecContractTypes { get; set; }
    }
}
