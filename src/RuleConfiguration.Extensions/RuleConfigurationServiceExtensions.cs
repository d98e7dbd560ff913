/*
 * Registers the rule configuration query, command and changelog services and the rule set command
 * service in a dependency injection container.
 */
using Microsoft.Extensions.DependencyInjection;
using RuleConfiguration.Core.Services;

namespace RuleConfiguration.Extensions
{
    public static class RuleConfigurationServiceExtensions
    {
        public static IServiceCollection RegisterRuleConfigurationServicesScoped(this IServiceCollection collection)
        {
            // Scoped lifetime means each service gets one instance per container scope, shared by
            // everything resolved within that scope.
            collection
                .AddScoped<RuleConfigurationQueryService>()
                .AddScoped<RuleConfigurationCommandService>()
                .AddScoped<RuleConfigurationChangelogService>();

            collection
                .AddScoped<RuleSetCommandService>();

            // Returning the same collection lets callers chain further registrations.
            return collection;
        }
    }
}
