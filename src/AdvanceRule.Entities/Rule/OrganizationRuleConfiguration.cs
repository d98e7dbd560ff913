/*
 * Extends RuleConfiguration with a network partner number, an ObritecAttributeItemId string and
 * three flags about global configurations and custom descriptions.
 */
namespace AdvanceRule.Entities.Rule
{
    public class OrganizationRuleConfiguration: RuleConfiguration
    {
        public string NetworkPartnerNr { get; set; }
        public string ObritecAttributeItemId { get; set; }
        public bool UseGlobalContractTypeConfigurations { get; set; }
        public bool UseGlobalAttributeEditableConfigurations { get; set; }
        public bool CustomDescriptionUpdatedForNwp { get; set; }
    }
}
