/*
 * Adds to the base formula update a flag that defaults to true.
 */
namespace RuleConfiguration.Commands.Models;

public class NwpAttributeFormulaUpdate  : AttributeFormulaUpdate
{
    public bool IsEnabledForNwp { get; set; } = true;
}
