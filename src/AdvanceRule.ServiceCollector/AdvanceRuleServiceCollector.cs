/*
 * Registers the core rule services and then the expression services in one call, returning the
 * same collection so further registrations can chain.
 */
using AdvanceRule.Core;
using ExpressionParser.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace AdvanceRule.ServiceCollector
{
    public static class AdvanceRuleServiceCollector
    {
        public static IServiceCollection AddAdvanceRuleInfrastructure(this IServiceCollection services)
        {
            services.AddAdvanceRuleCoreServices();
            services.RegisterExpressionServicesScoped();
            return services;
        }
    }
}
