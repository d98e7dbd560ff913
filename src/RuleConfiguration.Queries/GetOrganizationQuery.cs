/*
 * Extends CommonQueryModel with an optional, read-only list of network partner identifiers.
 */
using AdvanceRule.Shared.Models;

namespace RuleConfiguration.Queries;

public class GetOrganizationQuery : CommonQueryModel
{
    public IReadOnlyList<string>? NetworkPartnerIds { get; set; }
}
