/*
 * Builds MongoDB update definitions from an object's public properties by reflection, and runs a
 * paged find on a collection. The update helpers read properties from the runtime type and set
 * each one by name to its current value, nulls included. The paging helper counts matches and
 * fetches one page with the same filter, then hands both to a shared page model.
 */
using AdvanceRule.Shared.Extensions;
using AdvanceRule.Shared.Models;
using MongoDB.Driver;
using System.Linq.Expressions;
using System.Reflection;

namespace AdvanceRule.Core
{
    public static class Extensions
    {
        public static UpdateDefinition<T> ToMongoUpdateDefinitions<T>(this T data)
        {
            return data.GetType().GetProperties().Aggregate(Builders<T>.Update.Combine(), (acc, v) => acc.Set(v.Name, v.GetValue(data)));
        }

        public static UpdateDefinition<T> ToMongoUpdateDefinitions<T>(this object data)
        {
            return data.GetType().GetProperties().Aggregate(Builders<T>.Update.Combine(), (acc, v) => acc.Set(v.Name, v.GetValue(data)));
        }

        public static UpdateDefinition<T> ToUpdateDefinition<T>(this T data, List<string>? skipProps = null) where T : class
        {
            // ItemId is always skipped so the update never rewrites the identifier; it is appended
            // to the list passed in, so a caller's list gains that entry.
            if (skipProps is null) skipProps = [];

            skipProps.Add("ItemId");

            var updateDefinitionBuilder = Builders<T>.Update;

            var updates = data.GetType()
                              .GetProperties()
                              .Where(prop => !skipProps.Contains(prop.Name))
                              .Select(prop => updateDefinitionBuilder.Set(prop.Name, prop.GetValue(data)))
                              .ToList();

            return updateDefinitionBuilder.Combine(updates);
        }

        public static async Task<PaginatedQueryDataModel<T>> ToPaginatedListAsync<T>(this IMongoCollection<T> collection, FilterDefinition<T> filter, SortDefinition<T> sort, int pageNumber, int pageSize, ProjectionDefinition<T>? projection = null)
        {
            // Page numbers below 1 become 1; with pageNumber 3 and pageSize 20 the query skips 40
            // documents and takes 20.
            pageNumber = pageNumber < 1 ? 1 : pageNumber;
            var totalCount = await collection.CountDocumentsAsync(filter);
            var page = collection.Find(filter).Sort(sort).Skip((pageNumber - 1) * pageSize).Limit(pageSize);
            var items = projection is null ? await page.ToListAsync() : await page.Project<T>(projection).ToListAsync();

            return HelperMethods.CreatePaginatedDataModel(items, pageSize, pageNumber, (int)totalCount);
        }
    }
}
