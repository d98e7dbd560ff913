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
            var errors = (await Task.WhenAll(GetValidators(command)
                 .Select(v => v.ValidateAsync(command)))).SelectMany(result => result.Errors)
                     .Where(error => error != null)
                     .ToList();

            return errors;
        }

        private IEnumerable<IValidator<TCommand>> GetValidators<TCommand>(TCommand command)
        {
            var response = serviceProvider.GetServices<IValidator<TCommand>>()
                .ToList()
                .ToArray();

            return response;
        }

        private static BusinessResponse CreateFailedCommandResponse(IEnumerable<ValidationFailure> failure)
        {
            var res = new CommandResponse(new ValidationResult(failure)).ToBusinessResponse();
            return res;
        }

        public async Task<BusinessResponse> ValidateAsync<TCommand>(TCommand command)
        {
            var errors = await ValidateCommandAsync(command);
            var response = CreateFailedCommandResponse(errors);

            var errorResponse = errors.Count == 0 ? new BusinessResponse() : response;
            return errorResponse;
        }
    }
}
