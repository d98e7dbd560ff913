/*
 * Root entity logging one rule change, keyed by rule item id, network partner number and attribute
 * id. It holds OldValue and NewValue as whole OrganizationRuleConfiguration objects.
 */
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace AdvanceRule.Entities.Rule
{
    public class RuleChangelog : BlocksRootEntityBase
    {
        public string RuleItemId { get; set; }
        public string NetworkPartnerNr { get; set; }
        public string AttributeId { get; set; }
        public OrganizationRuleConfiguration OldValue { get; set; }
        public OrganizationRuleConfiguration NewValue { get; set; }
    }
}
