using MongoDB.Driver;
using SeliseBlocks.Genesis.Framework.Exceptions;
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
    }
}
