/*
 * Root entity recording an OpenRationId together with its parameters, both stored as plain
 * strings.
 */
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace AdvanceRule.Entities.OpenApi
{
    public class RuleApiEndpointLog : BlocksRootEntityBase
    {
        public string OpenRationId { get; set; }
        public string Parameters { get; set; }
    }
}
