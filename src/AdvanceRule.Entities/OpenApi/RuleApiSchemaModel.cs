/*
 * Root entity for one named schema model and its list of fields. Fields starts empty, and
 * RuleApiSchemaItemId is kept as a plain string.
 */
using System.Collections.Generic;
using AdvanceRule.Entities.OpenApi.Models;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace AdvanceRule.Entities.OpenApi
{
    public class RuleApiSchemaModel : BlocksRootEntityBase
    {
        public string SchemaName { get; set; }
        public List<FieldEntry> Fields { get; set; } = new List<FieldEntry>();
        public string RuleApiSchemaItemId { get; set; }
    }
}
