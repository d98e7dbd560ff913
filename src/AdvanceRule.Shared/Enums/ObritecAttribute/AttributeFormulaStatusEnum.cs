/*
 * Three formula status levels numbered 1 to 3, Ok through Error.
 */
namespace AdvanceRule.Shared.Enums.ObritecAttribute;

public enum AttributeFormulaStatusEnum
{
    Ok = 1,
    Warning = 2,
    Error = 3
}
