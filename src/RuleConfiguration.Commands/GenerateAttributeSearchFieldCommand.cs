/*
 * Carries the AttrItemIds and NwpAttrItemIds lists for the GenerateAttributeSearchField route.
 */
using System.Collections.Generic;

namespace RuleConfiguration.Commands
{
    public class GenerateAttributeSearchFieldCommand
    {
        public List<string> AttrItemIds { get; set; }
        public List<string> NwpAttrItemIds { get; set; }
    }
}
