/*
 * Carries one rule API schema together with its endpoints and models as a single object.
 */
using System.Collections.Generic;
using AdvanceRule.Entities.OpenApi;

namespace RuleSchema.Dtos;

public class SchemaDetailsDto
{
    /// <summary>
    /// Has no default, so it stays null until assigned, unlike the lists below, which start empty.
    /// </summary>
    public RuleApiSchema Schema { get; set; }
    public List<RuleApiSchemaEndpoint> Endpoints { get; set; } = [];
    public List<RuleApiSchemaModel> SchemaDocuments { get; set; } = [];
}
