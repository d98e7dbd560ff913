/*
 * Two rule kinds, status or calculation, numbered from 1.
 */
namespace AdvanceRule.Shared.Enums.ObritecAttribute;

public enum RuleTypeEnum
{
    Status = 1,
    Calculation = 2
}
