/*
 * Carries only the item id of the single rule to delete.
 */
namespace RuleConfiguration.Commands
{
    public class DeleteRuleCommand
    {
        public string RuleItemId { get; set; }
    }
}
