/*
 * Batch of formula updates whose list starts empty rather than null.
 */
using System.Collections.Generic;
using RuleConfiguration.Commands.Models;

namespace RuleConfiguration.Commands;

public class UpdateNwpAttributeFormulaCommand
{
    public List<NwpFormulaUpdateCommand> Updates { get; set; } = new ();
}
