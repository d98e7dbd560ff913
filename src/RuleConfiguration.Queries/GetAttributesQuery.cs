/*
 * Holds optional filter values for an attribute lookup, on top of whatever CommonQueryModel
 * provides. Every property added here is nullable and settable, so a caller may leave any of them
 * unset.
 */
using AdvanceRule.Shared.Enums;
using AdvanceRule.Shared.Enums.ObritecAttribute;
using AdvanceRule.Shared.Models;

namespace RuleConfiguration.Queries;

public class GetAttributesQuery : CommonQueryModel
{
    public RuleConfigurationTypeEnum? AttributeType { get; set; }
    public string? AttributeItemId { get; set; }
    public string? AttributeId { get; set; }
    public List<string>? AttributeCategoryIds { get; set; }
    public List<PoolingStatusEnum>? ObritecContractTypes { get; set; }
    public string? NetworkPartnerNr { get; set; }
}
