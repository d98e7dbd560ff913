/*
 * Holds the attribute item ids that one propagate command covers.
 */
using System.Collections.Generic;

namespace RuleConfiguration.Commands
{
    public class GlobalAttributeChangePropagateCommand
    {
        public List<string> AttributeItemIds { get; set; }
    }
}
