/*
 * Adds no members to CommonQueryModel, so its shape matches GetApiCallLogsQuery exactly.
 */
using AdvanceRule.Shared.Models;

namespace RuleSchema.Queries
{
    public class GetSchemaListQuery : CommonQueryModel
    {
        public GetSchemaListQuery()
        {

        }
    }
}
