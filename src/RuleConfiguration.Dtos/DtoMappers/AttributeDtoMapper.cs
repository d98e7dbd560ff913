/*
 * Extension methods that turn rule configuration entities into response DTOs. Both
 * AsAttributeResponseDto overloads copy the shared attribute fields and convert each status and
 * value calculation through the private formula mapper, keeping list order. The organization
 * overload also copies the partner number and the two global-usage flags. MapToNetworkPartnerDto
 * copies a few partner fields and passes null through.
 */
using AdvanceRule.Entities;
using AdvanceRule.Entities.Rule;
using RuleConfiguration.Dtos.DtoModels;

namespace RuleConfiguration.Dtos.DtoMappers;

public static class AttributeDtoMapper
{
    /// <summary>
    /// Copies every RuleFormula field into a new formula DTO one to one; both attribute mappers
    /// call it once per calculation.
    /// </summary>
    private static AttributeValidationFormulaDto AsAttributeValidationFormulaDto(this RuleFormula value)
    {
        return new AttributeValidationFormulaDto
        {
            ItemId = value.ItemId,
            Order = value.Order,
            ValidationType = value.ValidationType,
            ConditionExpression = value.ConditionExpression,
            TrueExpression = value.TrueExpression,
            FalseExpression = value.FalseExpression,
            TrueStatus = value.TrueStatus,
            FalseStatus = value.FalseStatus,
            IsEnabledForNwp = value.IsEnabledForNwp,
            IsGlobal = value.IsGlobal,
            ObritecContractTypes = value.ObritecContractTypes,
        };
    }

    /// <summary>
    /// The StatusCalculations and ValueCalculations lists must be non-null, because LINQ Select
    /// throws on a null source. This overload sets no NetworkPartnerNr, so it stays null, and the
    /// two UseGlobal flags keep the DTO's initializer value of true.
    /// </summary>
    public static AttributeResponseDto AsAttributeResponseDto(this AdvanceRule.Entities.Rule.RuleConfiguration attribute)
    {
        return new AttributeResponseDto
        {
            ItemId = attribute.ItemId,
            CreateDate = attribute.CreateDate,
            AttributeType = attribute.AttributeType,
            LastUpdateDate = attribute.LastUpdateDate,
            AttributeId = attribute.AttributeId,
            AttributeDescription = attribute.AttributeDescription,
            AttributeCategoryId = attribute.AttributeCategoryId,
            ObritecContractTypes = attribute.ObritecContractTypes,
            AttributeDefaultValue = attribute.AttributeDefaultValue,
            FieldType = attribute.FieldType,
            ValueType = attribute.ValueType,
            IsEditable = attribute.IsEditable,
            CustomDescription = attribute.CustomDescription,
            StatusCalculations =
                attribute.StatusCalculations.Select(x => x.AsAttributeValidationFormulaDto()).ToList(),
            ValueCalculations = attribute.ValueCalculations.Select(x => x.AsAttributeValidationFormulaDto()).ToList()
        };
    }

    /// <summary>
    /// Same copy as the global overload, plus NetworkPartnerNr and the two UseGlobal flags, which
    /// replace the DTO default of true. Because AttributeResponseDto redeclares those flags with
    /// new, the initializer writes the DTO's own properties and not the base entity ones.
    /// </summary>
    public static AttributeResponseDto AsAttributeResponseDto(this OrganizationRuleConfiguration attribute)
    {
        return new AttributeResponseDto
        {
            ItemId = attribute.ItemId,
            CreateDate = attribute.CreateDate,
            LastUpdateDate = attribute.LastUpdateDate,
            AttributeType = attribute.AttributeType,
            AttributeId = attribute.AttributeId,
            AttributeDescription = attribute.AttributeDescription,
            AttributeCategoryId = attribute.AttributeCategoryId,
            ObritecContractTypes = attribute.ObritecContractTypes,
            AttributeDefaultValue = attribute.AttributeDefaultValue,
            FieldType = attribute.FieldType,
            ValueType = attribute.ValueType,
            IsEditable = attribute.IsEditable,
            CustomDescription = attribute.CustomDescription,
            StatusCalculations =
                attribute.StatusCalculations.Select(x => x.AsAttributeValidationFormulaDto()).ToList(),
            ValueCalculations = attribute.ValueCalculations.Select(x => x.AsAttributeValidationFormulaDto()).ToList(),
            NetworkPartnerNr = attribute.NetworkPartnerNr,
            UseGlobalContractTypeConfigurations = attribute.UseGlobalContractTypeConfigurations,
            UseGlobalAttributeEditableConfigurations = attribute.UseGlobalAttributeEditableConfigurations
        };
    }

    /// <summary>
    /// A null partner maps to null rather than throwing, so callers must check the result.
    /// </summary>
    public static NetworkPartnerResponseDto MapToNetworkPartnerDto(this NetworkPartner networkPartner)
    {
        if (networkPartner == null)
            return null;

        // Only these three fields are set; type, country, description, url, customer count and
        // rank keep their default values.
        return new NetworkPartnerResponseDto
        {
            CreateDate = networkPartner.CreateDate,
            Name = networkPartner.Name,
            NetworkPartnerNr = networkPartner.NetworkPartnerNr
        };
    }
}
