/*
 * The create fields again, plus RuleSetItemId, the item id of the rule set to change.
 */
using System.Collections.Generic;

namespace RuleConfiguration.Commands.RuleSet
{
    public class UpdateRuleSetCommand
    {
        public string RuleSetItemId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<string> SchemaItemIds { get; set; }
    }
}
