/*
 * Two rule configuration kinds, Variable and Attribute, numbered from 1.
 */
namespace AdvanceRule.Shared.Enums.ObritecAttribute;

public enum RuleConfigurationTypeEnum
{
    Variable = 1,
    Attribute = 2
}
