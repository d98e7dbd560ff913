/*
 * Declares generic MongoDB data access for any document type T: inserts, finds by driver filter or
 * LINQ expression, paged queries, single and list reads, updates, deletes, bulk writes, and the
 * collection itself. The tests read and seed the database through it, for example fetching every
 * stored item with Builders<T>.Filter.Empty.
 */
using AdvanceRule.Core.Repositories.Models;
using AdvanceRule.Shared.Enums;
using AdvanceRule.Shared.Models;
using MongoDB.Driver;
using System.Linq.Expressions;

namespace AdvanceRule.Core.Contracts
{
    public interface IAdvanceRuleMongoRepository
    {
        Task InsertOneAsync<T>(T data);

        Task InsertManyAsync<T>(List<T> data);

        /// <summary>
        /// Returns the driver's fluent cursor, so a caller can chain sort, skip, limit or
        /// projection before the query runs.
        /// </summary>
        IFindFluent<T, T> Find<T>(FilterDefinition<T> filter, FindOptions? options = null, MongoCollectionSettings? settings = null);

        IFindFluent<T, T> Find<T>(Expression<Func<T, bool>> expression, FindOptions? options = null, MongoCollectionSettings? settings = null);

        Task<PaginatedQueryDataModel<T>> FindByPaginationAsync<T>(FilterDefinition<T> filterDefinition, string orderBy, OrderType order, int pageNumber, int pageSize, ProjectionDefinition<T>? projection = null, MongoCollectionSettings? settings = null);

        Task<T> GetItemAsync<T>(Expression<Func<T, bool>> dataFilters);

        Task<T> GetItemAsync<T>(FilterDefinition<T> filterDefinition);

        Task<List<T>> GetItemsAsync<T>(Expression<Func<T, bool>> dataFilters);

        Task<List<T>> GetItemsAsync<T>(FilterDefinition<T> filterDefinition);

        Task<UpdateResult> UpdateOneAsync<T>(FilterDefinition<T> filter, UpdateDefinition<T> update, UpdateOptions? options = null);

        Task UpdateManyAsync<T>(FilterDefinition<T> filterDefinition, UpdateDefinition<T> update);

        Task<DeleteResult> DeleteManyAsync<T>(Expression<Func<T, bool>> dataFilters);

        Task<DeleteResult> DeleteOneAsync<T>(Expression<Func<T, bool>> dataFilters);

        /// <summary>
        /// Answers the project's BusinessBulkWriteResult counts rather than the driver's own result
        /// type.
        /// </summary>
        Task<BusinessBulkWriteResult> BulkWriteAsync<T>(IEnumerable<WriteModel<T>> data);

        IMongoCollection<T> GetCollection<T>(MongoCollectionSettings? settings = null);
    }
}
