/*
 * Registers the three command validators in the service collection, so consumers resolve each one
 * through IValidator<T> for its command type.
 */
using AdvanceRule.Validators.CommandValidators;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using RuleConfiguration.Commands;

namespace AdvanceRule.Validators
{
    public static class ValidatorExtensions
    {
        public static IServiceCollection RegisterValidatorsScoped(this IServiceCollection serviceCollection)
        {
            // Scoped lifetime gives one instance per scope, and the repository-backed validators
            // receive the repository resolved in that same scope.
            serviceCollection
                .AddScoped<IValidator<SaveVariableCommand>, SaveVariableCommandValidator>()
                .AddScoped<IValidator<DeleteRuleCommand>, DeleteVariableCommandValidator>()
                .AddScoped<IValidator<CloneConfigurationCommand>, CloneConfigurationCommandValidator>();

            // Returns the same collection so registrations can be chained.
            return serviceCollection;
        }

    }
}
