/*
 * Registers ExpressionService and ExpFunctionFactory with scoped lifetime, so each DI scope gets
 * one instance of each. It returns the same collection so that calls can be chained.
 */
using ExpressionParser.Model.Factories;
using ExpressionParser.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ExpressionParser.Extensions
{
    public static class ExpressionServiceExtensions
    {
        public static IServiceCollection RegisterExpressionServicesScoped(this IServiceCollection services) {
          services.AddScoped<ExpressionService>();
          services.AddScoped<ExpFunctionFactory>();
            return services;
        }
    }
}
