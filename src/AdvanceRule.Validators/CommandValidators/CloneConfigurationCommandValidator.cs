/*
 * Checks a clone command before it runs. At least one of its three clone flags must be set, and
 * its source partner number must be non-empty and match a NetworkPartner document found through
 * the Mongo repository. The existence check is asynchronous and passes the validation cancellation
 * token on to the query.
 */
using AdvanceRule.Core.Contracts;
using AdvanceRule.Entities;
using FluentValidation;
using MongoDB.Driver;
using RuleConfiguration.Commands;

namespace AdvanceRule.Validators.CommandValidators
{
    public class CloneConfigurationCommandValidator : AbstractValidator<CloneConfigurationCommand>
    {
        /// <summary>
        /// Read only by the partner-number lookup.
        /// </summary>
        private readonly IAdvanceRuleMongoRepository _businessRepository;
        public CloneConfigurationCommandValidator(IAdvanceRuleMongoRepository repository)
        {
            _businessRepository = repository;

            // Targets the whole command because the rule combines three flags. Example: all flags
            // false gives NOTHING_TO_CLONE.
            RuleFor(x => x)
                .Must(SomeThingToClone).WithMessage("NOTHING_TO_CLONE");

            RuleFor(x => x.SourcePartnerNr)
                .NotEmpty().WithMessage("NWP_NUMBER_REQUIRED")
                .NotNull().WithMessage("NWP_NUMBER_REQUIRED")
                .MustAsync(MustBeValidNwpNumber).WithMessage("INVALID_NWP_NUMBER");
        }
        private bool SomeThingToClone(CloneConfigurationCommand command)
        {
            return command.CloneFormula || command.CloneEditableStatus || command.CloneContractTypeConfiguration;
        }

        private async Task<bool> MustBeValidNwpNumber(string networkPartnerNr, CancellationToken token)
        {
            // Exact equality match; FirstOrDefaultAsync yields null when no partner has this
            // number, which makes the rule fail with INVALID_NWP_NUMBER.
            var sourcePartnerFilter = Builders<NetworkPartner>.Filter.Eq(x => x.NetworkPartnerNr, networkPartnerNr);
            var sourceNetworkPartner = await _businessRepository
                .Find(sourcePartnerFilter)
                .FirstOrDefaultAsync(token);

            return sourceNetworkPartner != null;
        }
    }
}
