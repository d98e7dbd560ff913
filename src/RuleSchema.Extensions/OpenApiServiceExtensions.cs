/*
 * Registers four services with scoped lifetime in a dependency injection container, so each scope
 * resolves one shared instance of each.
 */
using Microsoft.Extensions.DependencyInjection;
using RuleSchema.Core.Services;

namespace RuleSchema.Extensions;

public static class OpenApiServiceExtensions
{
    public static IServiceCollection RegisterOpenApiServicesScoped(this IServiceCollection collection)
    {
        collection.AddScoped<OpenApiParserService>();
        collection.AddScoped<RuleSchemaCommandService>();
        collection.AddScoped<RuleSchemaQueryService>();
        collection.AddScoped<RuleSchemaHelperService>();

        // Returning the same collection lets callers chain further registrations.
        return collection;
    }
}
