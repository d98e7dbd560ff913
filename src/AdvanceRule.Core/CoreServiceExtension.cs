/*
 * Registers the core services in a dependency injection container and returns it so startup code
 * can chain calls; configuration, the MongoDB context provider and the repository are shared
 * singletons, while ValidatorService gets one instance per scope.
 */
using AdvanceRule.Core.Contracts;
using AdvanceRule.Core.Repositories;
using AdvanceRule.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using SeliseBlocks.Genesis.Framework.Infrastructure;

namespace AdvanceRule.Core
{
    public static class CoreServiceExtension
    {
        public static IServiceCollection AddAdvanceRuleCoreServices(this IServiceCollection services)
        {
            services.AddSingleton<IBusinessConfiguration, BusinessConfiguration>();
            services.AddScoped<ValidatorService>();
            services.AddSingleton<IBlocksMongoDbDataContextProvider, BlocksMongoDbDataContextProvider>();
            services.AddSingleton<IAdvanceRuleMongoRepository, AdvanceRuleMongoRepository>();

            return services;
        }
    }
}
