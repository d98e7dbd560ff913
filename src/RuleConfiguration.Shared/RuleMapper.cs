/*
 * Turns rule-formula update commands into RuleFormula entities, and builds two things from a rule
 * configuration: a space-joined search text and an organization-level copy. The two
 * ToAttributeValidationFormula overloads differ only in IsEnabledForNwp. The plain update always
 * sets it to true, while the partner update carries over its own value, and both mark the formula
 * global. ToObritecNwpAttribute copies matching properties by reflection and then overwrites
 * identity and flag properties, so those assignments must stay after the copy loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RuleConfiguration.Commands.Models;
using AdvanceRule.Entities.Rule;
using System.Reflection;
using AdvanceRule.Entities;
using AdvanceRule.Shared.Extensions;

namespace RuleConfiguration.Shared;

public static class RuleMapper
{
    public static RuleFormula ToAttributeValidationFormula(this AttributeFormulaUpdate value)
    {
        return new RuleFormula
        {
            ItemId = value.ItemId,
            Order = value.Order,
            ValidationType = value.ValidationType,
            ConditionExpression = value.ConditionExpression,
            TrueExpression = value.TrueExpression,
            FalseExpression = value.FalseExpression,
            TrueStatus = value.TrueStatus,
            FalseStatus = value.FalseStatus,
            IsEnabledForNwp = true, //default
            IsGlobal = true,
            ObritecContractTypes = value.ObritecContractTypes
        };
    }
    public static RuleFormula ToAttributeValidationFormula(this NwpAttributeFormulaUpdate value)
    {
        return new RuleFormula
        {
            ItemId = value.ItemId,
            Order = value.Order,
            ValidationType = value.ValidationType,
            ConditionExpression = value.ConditionExpression,
            TrueExpression = value.TrueExpression,
            FalseExpression = value.FalseExpression,
            TrueStatus = value.TrueStatus,
            FalseStatus = value.FalseStatus,
            IsEnabledForNwp = value.IsEnabledForNwp, //nwp
            IsGlobal = true,
            ObritecContractTypes = value.ObritecContractTypes
        };
    }
}

public static class RuleMethodExtensions
{
    public static string ToSearchField(this AdvanceRule.Entities.Rule.RuleConfiguration obritecAttribute)
    {
        // Each status calculation and then each value calculation adds one string of the form
        // "condition,true,false".
        var formula = obritecAttribute.StatusCalculations
            .Concat(obritecAttribute.ValueCalculations)
            .Select(x =>
                $"{x.ConditionExpression},{x.TrueExpression},{x.FalseExpression}"
            );

        var fields = new List<string>
        {
            obritecAttribute.AttributeId,
            obritecAttribute.AttributeDescription,
        };
        fields.AddRange(formula);
        fields.AddRange(obritecAttribute.ObritecContractTypes.Select(x => x.ToString()));

        // Every entry goes through RemoveSpecialCharacters and TrimIfNotNull before empty entries
        // are dropped and duplicates removed. Duplicates are therefore compared after cleaning, so
        // entries that matched only once cleaned become a single token.
        fields = fields
            .Select(x =>  x.RemoveSpecialCharacters())
            .Select(x => x.TrimIfNotNull())
            .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
        return string.Join(" ", fields);
    }

    public static string FormatVariableId(this string value)
    {
        // A null input becomes an empty string, and "  ab " becomes "ab".
        return value?.Trim() ?? "";
    }

    public static OrganizationRuleConfiguration ToObritecNwpAttribute(this AdvanceRule.Entities.Rule.RuleConfiguration value, NetworkPartner nwp = null)
    {
        var nwpAttribute = new OrganizationRuleConfiguration();

        var attributeProps = nwpAttribute.GetType().GetProperties();
        var valueProps = value.GetType().GetProperties();

        foreach (var attrProperty in attributeProps)
        {
            // A property is copied only when the source has one with the same name and exactly the
            // same type. Any other property keeps the new object's default, and reference-typed
            // values are shared with the source rather than cloned.
            var valueProp = valueProps.FirstOrDefault(valueProp => valueProp.Name == attrProperty.Name && valueProp.PropertyType == attrProperty.PropertyType);

            if (valueProp != null)
            {
                attrProperty.SetValue(nwpAttribute, valueProp.GetValue(value));
            }

        }

        // The copy gets a fresh id that replaces any copied ItemId, and the source id is kept in
        // ObritecAttributeItemId as a link back.
        nwpAttribute.ItemId = Guid.NewGuid().ToString();
        nwpAttribute.ObritecAttributeItemId = value.ItemId;
        nwpAttribute.UseGlobalContractTypeConfigurations = true;

        nwpAttribute.UseGlobalAttributeEditableConfigurations = true;
        // With no partner given, NetworkPartnerNr keeps the value from the reflection copy or the
        // default.
        if (nwp is not null) { nwpAttribute.NetworkPartnerNr = nwp.NetworkPartnerNr; }

        return nwpAttribute;
    }
}
