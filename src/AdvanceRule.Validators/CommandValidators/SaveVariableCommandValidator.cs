/*
 * Checks a save-variable command. The variable id must be present and match
 * BusinessConstants.AttributeIdPattern, and at least one contract type must be selected. The
 * formatted id must not already belong to a different RuleConfiguration document in the Mongo
 * repository. The uniqueness query leaves out the item being saved, so re-saving a variable under
 * its own id still passes.
 */
using AdvanceRule.Core.Contracts;
using AdvanceRule.Entities.Rule;
using AdvanceRule.Shared;
using AdvanceRule.Shared.Enums;
using FluentValidation;
using MongoDB.Driver;
using RuleConfiguration.Commands;
using RuleConfiguration.Shared;

namespace AdvanceRule.Validators.CommandValidators
{
    using RuleConfiguration = AdvanceRule.Entities.Rule.RuleConfiguration;

    public class SaveVariableCommandValidator : AbstractValidator<SaveVariableCommand>
    {
        private readonly IAdvanceRuleMongoRepository _businessRepository;
        public SaveVariableCommandValidator(IAdvanceRuleMongoRepository repository)
        {
            _businessRepository = repository;

            RuleFor(x => x.VariableId)
                .NotEmpty().WithMessage("VARIABLE_ID_REQUIRED")                
                .NotNull().WithMessage("VARIABLE_ID_REQUIRED")
                .Matches(BusinessConstants.AttributeIdPattern).WithMessage("VARIABLE_ID_INVALID_FORMAT");

            // A null list and an empty list both fail with the same message.
            RuleFor(x => x.ObritecContractTypes)
            .Must(x => x != null && x.Count > 0).WithMessage("VARIABLE_CONTRACT_TYPE_MUST_BE_SELECTED");

            // Targets the whole command because the check needs both VariableId and
            // VariableItemId.
            RuleFor(x => x)
                .MustAsync(ShouldNotMatchExistingAttributeId).WithMessage("ATTRIBUTE_ID_EXISTS");
        }

        #region Private Method

        private async Task<bool> ShouldNotMatchExistingAttributeId(SaveVariableCommand command, CancellationToken token)
        {
            // The lookup compares stored AttributeId values against the id after FormatVariableId,
            // not against the raw input.
            var attributeId = command.VariableId.FormatVariableId();
            // Example: item A already holds id X. Saving A with X excludes A itself, finds
            // nothing, and passes. Saving item B with X finds A and fails with
            // ATTRIBUTE_ID_EXISTS.
            var foundSameIdAttribute = Builders<RuleConfiguration>.Filter.And(new[]
            {
                Builders<RuleConfiguration>.Filter.Eq(x => x.AttributeId, attributeId),
                Builders<RuleConfiguration>.Filter.Ne(x => x.ItemId , command.VariableItemId)
            });

            var ruleConfig = await _businessRepository
                .Find(foundSameIdAttribute)
                .FirstOrDefaultAsync(token);

            // Valid only when no other configuration uses the id.
            return ruleConfig == null;
        }

        private async Task<bool> UpdateTypeShouldBeVariable(SaveVariableCommand command, CancellationToken token)
        {
            var filterByItemId = Builders<RuleConfiguration>.Filter.Eq(x => x.ItemId, command.VariableItemId);
            var existingRuleConfig = await _businessRepository
                .Find(filterByItemId)
                .FirstOrDefaultAsync(token);

            return existingRuleConfig == null || existingRuleConfig.AttributeType == AdvanceRule.Shared.Enums.ObritecAttribute.RuleConfigurationTypeEnum.Variable;
        }

        #endregion
    }
}
