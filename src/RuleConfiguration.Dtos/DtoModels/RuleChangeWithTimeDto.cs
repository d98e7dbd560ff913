/*
 * A timeline entry holding one snapshot of value-calculation rules and its change time.
 * UpdatedRule holds a formula's expressions and flags, with IsEnabled taken from IsEnabledForNwp.
 */
namespace RuleConfiguration.Dtos.DtoModels;

public class RuleChangeWithTimeDto
{
    public List<UpdatedRule> Rules { get; set; }

    public DateTime UpdateTime { get; set; }
}

public class UpdatedRule
{
    public string ConditionExpression { get; set; }
    public string IfTrueExpression { get; set; }
    public string IfFalseExpression { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsGlobal { get; set; }
}
