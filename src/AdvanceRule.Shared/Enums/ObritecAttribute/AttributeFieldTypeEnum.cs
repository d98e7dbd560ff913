/*
 * Five attribute field kinds numbered from 1; zero matches no member.
 */
namespace AdvanceRule.Shared.Enums.ObritecAttribute;

public enum AttributeFieldTypeEnum
{
    Text = 1,
    Number = 2,
    Date = 3,
    CheckBox = 4,
    DropDown = 5
}
