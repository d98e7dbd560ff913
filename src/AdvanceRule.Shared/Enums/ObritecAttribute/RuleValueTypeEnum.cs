/*
 * Five rule value kinds numbered from 1; zero matches no member.
 */
namespace AdvanceRule.Shared.Enums.ObritecAttribute;

public enum RuleValueTypeEnum
{
    String = 1,
    Number = 2, 
    Date = 3,
    Boolean = 4,
    SmartField = 5
}
