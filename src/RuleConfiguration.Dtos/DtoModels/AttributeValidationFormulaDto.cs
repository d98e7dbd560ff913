/*
 * Formula response type with no members of its own, so it carries exactly the RuleFormula fields.
 */
using AdvanceRule.Entities.Rule;

namespace RuleConfiguration.Dtos.DtoModels;

public class AttributeValidationFormulaDto:RuleFormula
{

}
