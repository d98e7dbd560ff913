/*
 * Pairs a rule item identifier with an optional organization identifier in a plain settable
 * object.
 */
namespace RuleConfiguration.Queries;

public class GetRuleChangeLogHistoryQuery
{
    public string RuleItemId { get; set; }
    public string? OrganizationId { get; set; }
}
