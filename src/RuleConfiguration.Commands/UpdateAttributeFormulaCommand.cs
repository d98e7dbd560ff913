/*
 * Wraps a batch of per-attribute formula updates; the list stays null unless set.
 */
using System.Collections.Generic;
using RuleConfiguration.Commands.Models;

namespace RuleConfiguration.Commands
{
    public class UpdateAttributeFormulaCommand
    {
        public List<FormulaUpdateCommand> Updates { get; set; }
    }
}
