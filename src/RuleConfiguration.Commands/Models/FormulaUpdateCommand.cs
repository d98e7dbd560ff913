/*
 * Groups one attribute's formula changes: its item id, a custom description plus a changed flag,
 * and its value calculations.
 */
using System.Collections.Generic;

namespace RuleConfiguration.Commands.Models
{
    public class FormulaUpdateCommand
    {
        public string AttributeItemId { get; set; }

        public string CustomDescription { get; set; }

        public bool CustomDescriptionUpdated { get; set; }

        public List<AttributeFormulaUpdate> ValueCalculations { get; set; }
    }
}
