/*
 * Runs an ASP.NET Core minimal API that exposes rule configuration, rule set, rule schema and
 * expression operations as POST endpoints. Services are registered on the builder, the app is
 * built, and each route group's handler receives its command or query from the JSON body and a
 * service from dependency injection. The handler passes the request to one service method and
 * returns that method's result. Three configuration commands first pass through the local
 * Validated helper, and two endpoints bind their input in other ways.
 */
using AdvanceRule.Core.Services;
using AdvanceRule.ServiceCollector;
using AdvanceRule.Shared.Models;
using AdvanceRule.Validators;
using Expression.Query;
using ExpressionParser.Model;
using ExpressionParser.Services;
using Newtonsoft.Json;
using RuleConfiguration.Commands;
using RuleConfiguration.Commands.RuleSet;
using RuleConfiguration.Core.Services;
using RuleConfiguration.Extensions;
using RuleConfiguration.Queries;
using RuleConfiguration.Queries.RuleSet;
using RuleSchema.Commands;
using RuleSchema.Core.Services;
using RuleSchema.Extensions;
using RuleSchema.Queries;

var builder = WebApplication.CreateBuilder(args);

// All registrations must happen here, before Build. Handler parameters such as ValidatorService
// and the command and query services are resolved from this container on each request.
builder.Services
    .AddAdvanceRuleInfrastructure()
    .RegisterRuleConfigurationServicesScoped()
    .RegisterOpenApiServicesScoped()
    .RegisterValidatorsScoped();

// After Build the service collection is read-only, so adding a registration below this line throws
// an InvalidOperationException.
var app = builder.Build();

// Commands that have validators reach their service only when ValidatorService finds no error.
static async Task<BusinessResponse> Validated<TCommand>(TCommand command, ValidatorService validator, Func<TCommand, Task<BusinessResponse>> handle)
{
    // The same ValidatorService instance is used for every command type; the generic TCommand lets
    // it receive the command's concrete type.
    var validation = await validator.ValidateAsync(command);
    // A failed validation is itself returned as the BusinessResponse, so callers get errors in the
    // same shape as service results, and handle is never invoked.
    return validation.Success ? await handle(command) : validation;
}

// Every route mapped on this group is prefixed, so SaveVariable is served at
// /RuleConfiguration/SaveVariable.
var rules = app.MapGroup("/RuleConfiguration");
// The service method is passed as a method group and runs only after validation succeeds.
rules.MapPost("/SaveVariable", (SaveVariableCommand command, ValidatorService validator, RuleConfigurationCommandService service) => Validated(command, validator, service.SaveVariable));
rules.MapPost("/DeleteRule", (DeleteRuleCommand command, ValidatorService validator, RuleConfigurationCommandService service) => Validated(command, validator, service.DeleteRule));
rules.MapPost("/CloneConfiguration", (CloneConfigurationCommand command, ValidatorService validator, RuleConfigurationCommandService service) => Validated(command, validator, service.CloneConfiguration));
// This command and the ones down to GenerateAttributeSearchField have no Validated step and go
// straight to the service.
rules.MapPost("/UpdateAttributesConfiguration", (UpdateAttributesConfigurationCommand command, RuleConfigurationCommandService service) => service.UpdateAttributesConfiguration(command));
rules.MapPost("/UpdateAttributeFormula", (UpdateAttributeFormulaCommand command, RuleConfigurationCommandService service) => service.UpdateAttributeFormula(command));
rules.MapPost("/UpdateNwpAttributeFormula", (UpdateNwpAttributeFormulaCommand command, RuleConfigurationCommandService service) => service.UpdateNwpAttributeFormula(command));
rules.MapPost("/PropagateGlobalAttributeChangeToNwp", (GlobalAttributeChangePropagateCommand command, RuleConfigurationCommandService service) => service.PropagateGlobalAttributeChangeToNwp(command));
rules.MapPost("/GenerateAttributeSearchField", (GenerateAttributeSearchFieldCommand command, RuleConfigurationCommandService service) => service.GenerateAttributeSearchField(command));
// Queries use POST so that their filter object can be bound from the JSON request body.
rules.MapPost("/GetAttributes", (GetAttributesQuery query, RuleConfigurationQueryService service) => service.GetAttributes(query));
rules.MapPost("/GetOrganizations", (GetOrganizationQuery query, RuleConfigurationQueryService service) => service.GetOrganizations(query));
rules.MapPost("/GetOrganizationInfo", (GetOrganizationInfoQuery query, RuleConfigurationQueryService service) => service.GetOrganizationInfo(query));
rules.MapPost("/GetRuleChangeLogs", (GetRuleChangeLogQuery query, RuleConfigurationQueryService service) => service.GetRuleChangeLogs(query));
rules.MapPost("/GetRuleChangeHistoryWithTime", (GetRuleChangeLogHistoryQuery query, RuleConfigurationQueryService service) => service.GetRuleChangeHistoryWithTime(query));
rules.MapPost("/GetRuleSetList", (GetRuleSetListQuery query, RuleConfigurationQueryService service) => service.GetRuleSetList(query));

var ruleSets = app.MapGroup("/RuleSet");
ruleSets.MapPost("/CreateRuleSet", (CreateRuleSetCommand command, RuleSetCommandService service) => service.CreateRuleSet(command));
ruleSets.MapPost("/UpdateRuleSet", (UpdateRuleSetCommand command, RuleSetCommandService service) => service.UpdateRuleSet(command));
ruleSets.MapPost("/DeleteRuleSet", (DeleteRuleSetCommand command, RuleSetCommandService service) => service.DeleteRuleSet(command));

var schemas = app.MapGroup("/RuleSchema");
schemas.MapPost("/InsertNewSchema", (InsertNewSchemaCommand command, RuleSchemaCommandService service) => service.InsertNewSchema(command));
schemas.MapPost("/UpdateExistingSchema", (UpdateExistingSchemaCommand command, RuleSchemaCommandService service) => service.UpdateExistingSchema(command));
schemas.MapPost("/DeleteSchema", (DeleteSchemaCommand command, RuleSchemaCommandService service) => service.DeleteSchema(command));
// Takes no request body; the only parameter is the injected service.
schemas.MapPost("/ClearApiSpec", (RuleSchemaCommandService service) => service.ClearApiSpec());
// Parameter values are handled as Newtonsoft tokens (JObject bodies, the call log), so the body is read with Newtonsoft.Json.
schemas.MapPost("/CallEndpoint", async (HttpRequest request, RuleSchemaCommandService service) =>
    await service.CallEndpoint(JsonConvert.DeserializeObject<CallEndpointCommand>(await new StreamReader(request.Body).ReadToEndAsync())));
// Unlike the other schema routes, this one is handled by OpenApiParserService.
schemas.MapPost("/ProcessApiSpecDoc", (ProcessApiSpecDocCommand command, OpenApiParserService service) => service.ProcessApiSpecDoc(command));
schemas.MapPost("/GetSchemaList", (GetSchemaListQuery query, RuleSchemaQueryService service) => service.GetSchemaList(query));
schemas.MapPost("/GetSchemaDetails", (GetSchemaDetailsQuery query, RuleSchemaQueryService service) => service.GetSchemaDetails(query));
schemas.MapPost("/GetApiCallLogs", (GetApiCallLogsQuery query, RuleSchemaQueryService service) => service.GetApiCallLogs(query));

var expressions = app.MapGroup("/Expression");
expressions.MapPost("/ValidateExpression", (VerifyExpressionQuery query, ExpressionService service) => service.ValidateExpression(query));
expressions.MapPost("/GetAutocompleteSuggestion", (GetAutocompleteSuggestionQuery query, ExpressionService service) => service.GetAutocompleteSuggestion(query));
// The string parameters are simple types, so they bind from the query string, and the dictionary
// binds from the JSON body. A missing flowId gets a 400 response because it is non-nullable, while
// networkPartnerNumber may be omitted. The service takes values before networkPartnerNumber.
expressions.MapPost("/ExecuteFlow", (string flowId, string? networkPartnerNumber, Dictionary<string, ValueWithType> values, ExpressionService service) => service.ExecuteFlow(flowId, values, networkPartnerNumber));

// Blocks until the host shuts down, so all routes must be mapped above it.
app.Run();
