// Stand-in for the SELISE Blocks framework, which no registry serves: only the members this project calls.
using System.Net;
using FluentValidation.Results;
using Microsoft.Extensions.Configuration;
using MongoDB.Driver;

namespace SeliseBlocks.Genesis.Framework.Infrastructure
{
    public interface IBlocksMongoDbDataContextProvider
    {
        IMongoDatabase GetTenantDataContext(string dbName);
    }

    public class BlocksMongoDbDataContextProvider(IConfiguration configuration) : IBlocksMongoDbDataContextProvider
    {
        private readonly MongoClient _client = new(configuration.GetConnectionString("Mongo"));

        public IMongoDatabase GetTenantDataContext(string dbName)
        {
            return _client.GetDatabase(dbName);
        }
    }

    public class CommandResponse(ValidationResult errors)
    {
        public ValidationResult Errors { get; } = errors;
        public int StatusCode { get; set; } = errors.IsValid ? 0 : (int)HttpStatusCode.BadRequest;
        public HttpStatusCode HttpStatusCode { get; set; } = errors.IsValid ? HttpStatusCode.OK : HttpStatusCode.BadRequest;
        public List<string> ErrorMessages { get; } = [];
        public string? ExternalError { get; set; }
    }
}

namespace SeliseBlocks.Genesis.Framework.Worker.Saga
{
    public abstract class SagaBase;
}
