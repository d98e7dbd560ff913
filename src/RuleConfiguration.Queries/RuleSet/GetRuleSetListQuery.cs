/*
 * Adds no members, so it carries only what CommonQueryModel defines, under its own type.
 */
using AdvanceRule.Shared.Models;

namespace RuleConfiguration.Queries.RuleSet;

public class GetRuleSetListQuery : CommonQueryModel
{
}
