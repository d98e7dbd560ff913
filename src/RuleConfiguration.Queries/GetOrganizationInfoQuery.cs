/*
 * Carries one optional network partner identifier as a plain settable request object.
 */
namespace RuleConfiguration.Queries;

public class GetOrganizationInfoQuery
{
    public string? NetworkPartnerId { get; set; }
}
