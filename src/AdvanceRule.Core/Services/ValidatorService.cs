/*
 * Runs every FluentValidation validator registered for a command type and turns their failures
 * into one business response. Validators are resolved from the service provider and run
 * concurrently, and their error lists are flattened with nulls dropped; a command type with no
 * registered validators therefore passes.
 */
using AdvanceRule.Shared.Extensions;
using AdvanceRule.Shared.Models;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.Extensions.DependencyInjection;
using SeliseBlocks.Genesis.Framework.Infrastructure;

namespace AdvanceRule.Core.Services
{
    public class ValidatorService(IServiceProvider serviceProvider)
    {
       
        private async Task<List<ValidationFailure>> ValidateCommandAsync<TCommand>(TCommand command)
        {
            return (await Task.WhenAll(GetValidators(command)
                 .Select(v => v.ValidateAsync(command)))).SelectMany(result => result.Errors)
                     .Where(error => error != null)
                     .ToList();
        }

        private IEnumerable<IValidator<TCommand>> GetValidators<TCommand>(TCommand command)
        {
            return serviceProvider.GetServices<IValidator<TCommand>>()
                .ToArray();
        }

        private static BusinessResponse CreateFailedCommandResponse(IEnumerable<ValidationFailure> failure)
        {
            return new CommandResponse(new ValidationResult(failure)).ToBusinessResponse();
        }

        public async Task<BusinessResponse> ValidateAsync<TCommand>(TCommand command)
        {
            var errors = await ValidateCommandAsync(command);
            var response = CreateFailedCommandResponse(errors);

            // The failure response is built even when there are no errors but is only returned
            // when at least one failure exists; otherwise an empty BusinessResponse signals
            // success.
            return errors.Count == 0 ? new BusinessResponse() : response;
        }
    }
}
