/*
 * Request to create a rule set: its name, description and the ids of its schema items.
 */
using System.Collections.Generic;

namespace RuleConfiguration.Commands.RuleSet
{
    public class CreateRuleSetCommand
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<string> SchemaItemIds { get; set; }
    }
}
