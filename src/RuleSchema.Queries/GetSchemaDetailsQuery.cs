/*
 * Holds a single settable string, SchemaItemId, and unlike its sibling queries inherits nothing
 * from CommonQueryModel.
 */
using AdvanceRule.Shared.Models;

namespace RuleSchema.Queries
{
    public class GetSchemaDetailsQuery
    {
        public string SchemaItemId { get; set; }
    }
}
