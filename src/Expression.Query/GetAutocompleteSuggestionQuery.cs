/*
 * Declares an empty query type with no properties and a parameterless constructor that does
 * nothing.
 */
using Expression.Query.Models;

namespace Expression.Query
{
    /// <summary>
    ///     Class GetAutocompleteSuggestionQuery.
    /// </summary>
    public class GetAutocompleteSuggestionQuery
    {
        public GetAutocompleteSuggestionQuery()
        {
        }
    }
}
