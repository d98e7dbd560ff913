/*
 * Matches the plain formula update command, but its description-changed flag has its own name and
 * its calculations use the derived update type.
 */
using System.Collections.Generic;

namespace RuleConfiguration.Commands.Models
{
    public class NwpFormulaUpdateCommand
    {
        public string AttributeItemId { get; set; }

        public string CustomDescription { get; set; }

        public bool CustomDescriptionUpdatedForNwp { get; set; }

        public List<NwpAttributeFormulaUpdate> ValueCalculations { get; set; }
    }
}
