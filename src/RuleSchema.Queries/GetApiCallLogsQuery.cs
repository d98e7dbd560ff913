/*
 * Query object that adds no members of its own and carries only what it inherits from
 * CommonQueryModel.
 */
using AdvanceRule.Shared.Models;

namespace RuleSchema.Queries
{
    public class GetApiCallLogsQuery : CommonQueryModel
    {
        public GetApiCallLogsQuery()
        {

        }
    }
}
