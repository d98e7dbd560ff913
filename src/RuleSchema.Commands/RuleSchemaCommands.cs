/*
 * Plain property bags carrying inputs for calling an operation, processing a document URL, and
 * inserting, updating or deleting schema items, with no logic or validation.
 */
using System.Collections.Generic;

namespace RuleSchema.Commands;
public class CallEndpointCommand
{
    public string OperationId { get; set; }
    public Dictionary<string,object> Parameters { get; set; }
}

public class DeleteSchemaCommand
{
    public string SchemaItemId { get; set; }
}
public class InsertNewSchemaCommand
{
    public string SchemaName { get; set; }
    public string DocumentUrl { get; set; }
}
public class ProcessApiSpecDocCommand
{
    public string DocumentUrl { get; set; }
}

public class UpdateExistingSchemaCommand
{
    /// <summary>
    /// Update pairs the insert fields with the id of the item to change.
    /// </summary>
    public string SchemaItemId { get; set; }
    public string SchemaName { get; set; }
    public string DocumentUrl { get; set; }
}
