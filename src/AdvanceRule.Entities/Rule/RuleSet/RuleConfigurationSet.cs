/*
 * A stored, named rule set that refers to its schema items by their ids instead of embedding them.
 */
using System.Collections.Generic;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace AdvanceRule.Entities.Rule.RuleSet
{
    public class RuleConfigurationSet : BlocksRootEntityBase
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<string> SchemaItemIds { get; set; }
    }
}
