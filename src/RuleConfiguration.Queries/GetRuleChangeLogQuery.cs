/*
 * Extends CommonQueryModel with a settable list of rule item identifiers.
 */
using AdvanceRule.Shared.Models;

namespace RuleConfiguration.Queries;

public class GetRuleChangeLogQuery : CommonQueryModel
{
    public List<string> RuleItemIds { get; set; }
}
