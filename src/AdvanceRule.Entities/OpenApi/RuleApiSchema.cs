/*
 * Root entity for one stored API schema, holding its name, an OpenApiInfo metadata object, a hash,
 * a custom version label, a JSON URL and the raw JSON text.
 */
using Microsoft.OpenApi.Models;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace AdvanceRule.Entities.OpenApi
{
    public class RuleApiSchema : BlocksRootEntityBase
    {
        public string SchemaName { get; set; }
        public OpenApiInfo SchemaInfo { get; set; }
        public string SchemaHash { get; set; }
        public string SchemaCustomVersion { get; set; }
        public string SchemaJsonUrl { get; set; }
        public string SchemaJsonValue { get; set; }
    }
}
