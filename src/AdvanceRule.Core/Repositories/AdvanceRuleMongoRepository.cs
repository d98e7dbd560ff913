/*
 * Provides generic MongoDB access where the document type alone picks the collection. Each method
 * resolves its collection through GetCollection, which asks the tenant data context provider for
 * the database named in configuration and uses the type name plus an s, so a type Rule maps to
 * Rules. Expression overloads are turned into filter definitions before the query runs.
 * BulkWriteAsync splits large write lists into chunks, runs up to four at a time and sums their
 * counts into one result.
 */
using AdvanceRule.Core.Contracts;
using AdvanceRule.Core.Repositories.Models;
using AdvanceRule.Shared.Enums;
using AdvanceRule.Shared.Models;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using System.Linq.Expressions;

namespace AdvanceRule.Core.Repositories
{
    public class AdvanceRuleMongoRepository(IBlocksMongoDbDataContextProvider dbContext, IBusinessConfiguration configuration) : IAdvanceRuleMongoRepository
    {
        public Task InsertOneAsync<T>(T data)
        {
            return GetCollection<T>().InsertOneAsync(data);
        }

        public Task InsertManyAsync<T>(List<T> data)
        {
            // An empty list returns a completed task without calling the database.
            if (data.Any() == false)
                return Task.CompletedTask;

            return GetCollection<T>().InsertManyAsync(data);
        }

        public IFindFluent<T, T> Find<T>(FilterDefinition<T> filter, FindOptions? options = null, MongoCollectionSettings? settings = null)
        {
            return GetCollection<T>(settings).Find(filter, options);
        }

        public IFindFluent<T, T> Find<T>(Expression<Func<T, bool>> expression, FindOptions? options = null, MongoCollectionSettings? settings = null)
        {
            var filter = Builders<T>.Filter.Where(expression);

            return GetCollection<T>(settings).Find(filter, options);
        }

        public Task<PaginatedQueryDataModel<T>> FindByPaginationAsync<T>(FilterDefinition<T> filterDefinition, string orderBy, OrderType order, int pageNumber, int pageSize, ProjectionDefinition<T>? projection = null, MongoCollectionSettings? settings = null)
        {
            // Sorts on a single field; Ascending maps to 1 and any other OrderType to -1,
            // descending.
            var sortDefinition = new BsonDocumentSortDefinition<T>(new MongoDB.Bson.BsonDocument(orderBy, order == OrderType.Ascending ? 1 : -1));

            return GetCollection<T>(settings).ToPaginatedListAsync(filterDefinition, sortDefinition, pageNumber, pageSize, projection);
        }

        public Task<T> GetItemAsync<T>(Expression<Func<T, bool>> dataFilters)
        {
            var filter = Builders<T>.Filter.Where(dataFilters);

            // Yields the first match, or the default value (null for reference types) when nothing
            // matches.
            return GetCollection<T>().Find(filter).FirstOrDefaultAsync();
        }

        public Task<T> GetItemAsync<T>(FilterDefinition<T> filterDefinition)
        {
            return GetCollection<T>(null).Find(filterDefinition).FirstOrDefaultAsync();
        }

        public Task<List<T>> GetItemsAsync<T>(Expression<Func<T, bool>> dataFilters)
        {
            var filter = Builders<T>.Filter.Where(dataFilters);

            return GetCollection<T>().Find(filter).ToListAsync();
        }

        public Task<List<T>> GetItemsAsync<T>(FilterDefinition<T> filterDefinition)
        {
            return GetCollection<T>(null).Find(filterDefinition).ToListAsync();
        }

       
      
        public Task<UpdateResult> UpdateOneAsync<T>(FilterDefinition<T> filter, UpdateDefinition<T> update, UpdateOptions? options = null)
        {
            return GetCollection<T>().UpdateOneAsync(filter, update, options);
        }

        public Task UpdateManyAsync<T>(FilterDefinition<T> filterDefinition, UpdateDefinition<T> update)
        {
            return GetCollection<T>().UpdateManyAsync(filterDefinition, update);
        }

        public Task<DeleteResult> DeleteManyAsync<T>(Expression<Func<T, bool>> dataFilters)
        {
            var filter = Builders<T>.Filter.Where(dataFilters);

            return GetCollection<T>().DeleteManyAsync(filter);
        }

        public Task<DeleteResult> DeleteOneAsync<T>(Expression<Func<T, bool>> dataFilters)
        {
            var filter = Builders<T>.Filter.Where(dataFilters);

            return GetCollection<T>().DeleteOneAsync(filter);
        }

        public async Task<BusinessBulkWriteResult> BulkWriteAsync<T>(IEnumerable<WriteModel<T>> data)
        {
            var collection = GetCollection<T>();
           // Materialized once so Any, Count and Chunk below don't enumerate the caller's sequence
           // again.
           data = data.ToList();
            if (data.Any() == false)
                return new BusinessBulkWriteResult();

            // Bigger lists get bigger chunks: 2500 items give chunks of 1000, so three chunks,
            // while 7000 items give chunks of 3000, 3000 and 1000.
            var chunkSize = (data.Count()) switch
            {
                < 300 => 100,
                < 500 => 200,
                < 1000 => 500,
                < 3000 => 1000,
                < 6000 => 2000,
                < 10000 => 3000,
                _ => 5000
            };

            
            const int concurrentChunkCount = 4;

           
            var dataChunks = data
                .Chunk(chunkSize)
                .ToList();

          // Groups chunks into batches of four; chunks in one batch are written concurrently, so
          // their relative order is not kept, and batches run one after another.
          var  chunkBatches = dataChunks.Chunk(concurrentChunkCount)
                .ToList();
            

            var allResults = new List<BulkWriteResult<T>>();

            foreach (var chunkBatch in chunkBatches)
            {
                var tasks = chunkBatch.Select(chunk =>
                    collection.BulkWriteAsync(chunk));
                // If any chunk throws, WhenAll rethrows and later batches are not started, while
                // writes from earlier batches remain.
                var batchResults = await Task.WhenAll(tasks);
                allResults.AddRange(batchResults);
            }

            // Counts are summed across all chunks; IsAcknowledged is true when any chunk was
            // acknowledged.
            return new BusinessBulkWriteResult
            {
                DeletedCount = allResults.Sum(x => x.DeletedCount),
                InsertedCount = allResults.Sum(x => x.InsertedCount),
                MatchedCount = allResults.Sum(x => x.MatchedCount),
                ModifiedCount = allResults.Sum(x => x.ModifiedCount),
                IsAcknowledged = allResults.Any(x => x.IsAcknowledged)
            };
        }

        public IMongoCollection<T> GetCollection<T>(MongoCollectionSettings? settings = null)
        {
            var collectionName = $"{typeof(T).Name}s";

            // The database name is read from configuration on each call, so every document type
            // lands in that same database.
            return dbContext.GetTenantDataContext(configuration.DbName).GetCollection<T>(collectionName, settings);
        }
    }
}
