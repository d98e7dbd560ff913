/*
 * Carries only the item id of the rule set to delete.
 */
namespace RuleConfiguration.Commands.RuleSet
{
    public class DeleteRuleSetCommand
    {
        public string RuleSetItemId { get; set; }
    }
}
