/*
 * Requires a non-empty RuleItemId on a DeleteRuleCommand, reporting VARIABLE_ITEM_ID_REQUIRED
 * otherwise; the check looks only at the command and needs no repository.
 */
using AdvanceRule.Entities.Rule;
using FluentValidation;
using RuleConfiguration.Commands;

namespace AdvanceRule.Validators.CommandValidators
{
    public class DeleteVariableCommandValidator : AbstractValidator<DeleteRuleCommand>
    {
        public DeleteVariableCommandValidator()
        {
            RuleFor(x => x.RuleItemId)
                .NotEmpty().WithMessage("VARIABLE_ITEM_ID_REQUIRED")
                .NotNull().WithMessage("VARIABLE_ITEM_ID_REQUIRED");
        }
    }
}
