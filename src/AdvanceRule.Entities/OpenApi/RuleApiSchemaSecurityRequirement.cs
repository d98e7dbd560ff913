/*
 * A stored security scheme, such as a header API key: its name, type, location (In), scheme and
 * scopes, plus a RuleApiSchemaItemId string.
 */
using System.Collections.Generic;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace AdvanceRule.Entities.OpenApi
{
    public class RuleApiSchemaSecurityRequirement : BlocksRootEntityBase
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string In { get; set; }
        public string Scheme { get; set; }
        public List<string> Scopes { get; set; }
        public string RuleApiSchemaItemId { get; set; }
    }
}
