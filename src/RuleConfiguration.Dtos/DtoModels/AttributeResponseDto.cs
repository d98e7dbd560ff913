/*
 * Attribute response shape: the rule configuration fields, plus a partner number, global-usage
 * flags that default to true, and formula lists typed as DTOs.
 */
using AdvanceRule.Entities.Rule;

namespace RuleConfiguration.Dtos.DtoModels;

public class AttributeResponseDto : AdvanceRule.Entities.Rule.RuleConfiguration
{
    public string NetworkPartnerNr { get; set; }
    public new bool UseGlobalContractTypeConfigurations { get; set; } = true;
    public new bool UseGlobalAttributeEditableConfigurations { get; set; } = true;
    public List<AttributeValidationFormulaDto> ValueCalculations { get; set; }
    public List<AttributeValidationFormulaDto> StatusCalculations { get; set; }
}
