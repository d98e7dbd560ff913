/*
 * Imports OpenAPI documents from a URL and keeps stored schema records in step with them. Each
 * schema record has linked endpoint, security requirement and model records that point back to it
 * through its ItemId. Insert and update both download and parse the document first, and write
 * nothing if parsing reports any error. Update then rewrites the schema's fields and replaces all
 * of its linked records. Delete removes a schema together with its linked records. Insert and
 * update report failures as error messages on a BusinessResponse instead of throwing.
 */
using AdvanceRule.Core.Contracts;
using AdvanceRule.Entities.OpenApi;
using AdvanceRule.Shared.Extensions;
using AdvanceRule.Shared.Models;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.Readers;
using MongoDB.Driver;
using RuleSchema.Commands;
using RuleSchema.Dtos;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;


namespace RuleSchema.Core.Services
{
    /// <summary>
    /// Write-side service for schema records, with the database work going through the shared
    /// repository and the OpenAPI-to-record mapping through RuleSchemaHelperService.
    /// </summary>
    public class RuleSchemaCommandService
    {

        private readonly IAdvanceRuleMongoRepository _repository;
        /// <summary>
        /// Turns a parsed OpenApiDocument into endpoint, security requirement and model lists, and
        /// also carries out endpoint calls.
        /// </summary>
        private readonly RuleSchemaHelperService _helperService;
        /// <summary>
        /// Consulted before any download, so a URL whose host is rejected is never fetched.
        /// </summary>
        private readonly IBusinessConfiguration _businessConfiguration;

        public RuleSchemaCommandService(ILogger<RuleSchemaCommandService> logger, IAdvanceRuleMongoRepository repository, RuleSchemaHelperService helperService, IBusinessConfiguration businessConfiguration)
        {
            _repository = repository;
            _helperService = helperService;
            _businessConfiguration = businessConfiguration;
        }



        /// <summary>
        /// Hands the command to the helper service unchanged and returns its string result as is.
        /// </summary>
        public Task<string> CallEndpoint(CallEndpointCommand command)
        {
            return _helperService.CallEndpoint(command);
        }

        /// <summary>
        /// The checks run in order: an empty URL is caught before the allow-list is consulted. Any
        /// failure returns at once with a single error code and nothing stored.
        /// </summary>
        public async Task<BusinessResponse> InsertNewSchema(InsertNewSchemaCommand command)
        {
            var businessResponse = new BusinessResponse();
            if (string.IsNullOrEmpty(command.DocumentUrl))
            {
                businessResponse.AddErrorMessage("DOCUMENT_URL_IS_EMPTY", "DocumentUrl is empty");
                return businessResponse;
            }
            if (!_businessConfiguration.IsAllowedDocumentUrl(command.DocumentUrl))
            {
                businessResponse.AddErrorMessage("DOCUMENT_URL_NOT_ALLOWED", "DocumentUrl host is not allowed");
                return businessResponse;
            }
            try
            {
                using var httpClient = new HttpClient();
                var jsonContent = await httpClient.GetStringAsync(command.DocumentUrl);
                // A document that parses with errors is rejected as a whole, so nothing is partly
                // stored. The diagnostics are joined with ", " into one error message.
                var openApiDocument = new OpenApiStringReader().Read(jsonContent, out var openApiDiagnostics);
                if (openApiDiagnostics.Errors.Any())
                {
                    businessResponse.AddErrorMessage("API_DOCUMENT_PARSING_ERROR", $"OpenAPI document parsing errors: {string.Join(", ", openApiDiagnostics.Errors)}");
                    return businessResponse;
                }

                // A fresh GUID becomes the ItemId. A blank or whitespace-only SchemaName, such as
                // "  ", falls back to the document's Info.Title. The Info.Version is copied as the
                // custom version.
                var ruleApiSchema = new RuleApiSchema
                {
                    ItemId = Guid.NewGuid().ToString(),
                    CreateDate = DateTime.UtcNow,
                    LastUpdateDate = DateTime.UtcNow,
                    SchemaName = string.IsNullOrWhiteSpace(command.SchemaName) ? openApiDocument.Info.Title : command.SchemaName,
                    SchemaJsonUrl = command.DocumentUrl,
                    SchemaJsonValue = jsonContent,
                    SchemaHash = HelperMethods.GenerateJsonHash(jsonContent),
                    SchemaInfo = openApiDocument.Info,
                    SchemaCustomVersion = openApiDocument.Info.Version
                };

                var ruleApiSchemaEndpoints = _helperService.GetApiSchemaEndpoints(openApiDocument);
                // Each child record is stamped with the new ItemId before any insert runs, because
                // this id is the only link back to its schema.
                ruleApiSchemaEndpoints.ForEach(item => item.RuleApiSchemaItemId = ruleApiSchema.ItemId);

                var ruleApiSchemaSecurityRequirements = _helperService.GetApiSchemaSecurityRequirements(openApiDocument);
                ruleApiSchemaSecurityRequirements.ForEach(item => item.RuleApiSchemaItemId = ruleApiSchema.ItemId);

                var ruleApiSchemaModels = _helperService.GetRuleApiSchemaModels(openApiDocument);
                ruleApiSchemaModels.ForEach(item => item.RuleApiSchemaItemId = ruleApiSchema.ItemId);


                // The four inserts run concurrently with no order between them. This is possible
                // because every child already carries the parent id.
                await Task.WhenAll(
                     _repository.InsertOneAsync<RuleApiSchema>(ruleApiSchema),
                     _repository.InsertManyAsync<RuleApiSchemaEndpoint>(ruleApiSchemaEndpoints),
                     _repository.InsertManyAsync<RuleApiSchemaSecurityRequirement>(ruleApiSchemaSecurityRequirements),
                     _repository.InsertManyAsync<RuleApiSchemaModel>(ruleApiSchemaModels)
                 );
            }
            catch (Exception exception)
            {
                // The text recorded here is the exception's stack trace, not its message. The
                // response therefore holds this error and no return value.
                businessResponse.AddErrorMessage("ERROR_INSERTING_NEW_SCHEMA", exception.StackTrace);
            }
            return businessResponse;
        }

        /// <summary>
        /// Validates the URL before the item id. It then confirms that the schema exists before
        /// downloading, so a missing id costs no HTTP request.
        /// </summary>
        public async Task<BusinessResponse> UpdateExistingSchema(UpdateExistingSchemaCommand command)
        {
            var businessResponse = new BusinessResponse();
            if (string.IsNullOrEmpty(command.DocumentUrl))
            {
                businessResponse.AddErrorMessage("DOCUMENT_URL_IS_EMPTY", "DocumentUrl is empty");
                return businessResponse;
            }
            if (!_businessConfiguration.IsAllowedDocumentUrl(command.DocumentUrl))
            {
                businessResponse.AddErrorMessage("DOCUMENT_URL_NOT_ALLOWED", "DocumentUrl host is not allowed");
                return businessResponse;
            }
            if (string.IsNullOrEmpty(command.SchemaItemId))
            {
                businessResponse.AddErrorMessage("SCHEMA_ITEM_ID_IS_EMPTY", "Schema ItemId is empty");
                return businessResponse;
            }

            try
            {
                var existingSchema = await _repository.GetItemAsync<RuleApiSchema>(x => x.ItemId == command.SchemaItemId);
                if (existingSchema == null)
                {
                    businessResponse.AddErrorMessage("EXISTING_SCHEMA_NOT_FOUND", "Existing Schema not found");
                    return businessResponse;
                }

                using var httpClient = new HttpClient();
                var jsonContent = await httpClient.GetStringAsync(command.DocumentUrl);
                var openApiDocument = new OpenApiStringReader().Read(jsonContent, out var openApiDiagnostics);
                if (openApiDiagnostics.Errors.Any())
                {
                    businessResponse.AddErrorMessage("API_DOCUMENT_PARSING_ERROR", $"OpenAPI document parsing errors: {string.Join(", ", openApiDiagnostics.Errors)}");
                    return businessResponse;
                }

                var ruleApiSchemaEndpoints = _helperService.GetApiSchemaEndpoints(openApiDocument);
                // existingSchema.ItemId equals command.SchemaItemId because of the lookup filter.
                // The new children therefore link to the same schema the deletes below target.
                ruleApiSchemaEndpoints.ForEach(item => item.RuleApiSchemaItemId = existingSchema.ItemId);

                var ruleApiSchemaSecurityRequirements = _helperService.GetApiSchemaSecurityRequirements(openApiDocument);
                ruleApiSchemaSecurityRequirements.ForEach(item => item.RuleApiSchemaItemId = existingSchema.ItemId);

                var ruleApiSchemaModels = _helperService.GetRuleApiSchemaModels(openApiDocument);
                ruleApiSchemaModels.ForEach(item => item.RuleApiSchemaItemId = existingSchema.ItemId);

                // Only these fields are overwritten. ItemId and CreateDate stay as first stored.
                // The name falls back to Info.Title exactly as on insert.
                var updates = Builders<RuleApiSchema>.Update
                    .Set(x => x.LastUpdateDate, DateTime.UtcNow)
                    .Set(x => x.SchemaJsonUrl, command.DocumentUrl)
                    .Set(x => x.SchemaJsonValue, jsonContent)
                    .Set(x => x.SchemaHash, HelperMethods.GenerateJsonHash(jsonContent))
                    .Set(x => x.SchemaInfo, openApiDocument.Info)
                    .Set(x => x.SchemaName, string.IsNullOrWhiteSpace(command.SchemaName) ? openApiDocument.Info.Title : command.SchemaName)
                    .Set(x => x.SchemaCustomVersion, openApiDocument.Info.Version);

                // The schema update and the removal of the old children run together, and this
                // whole group must finish before the inserts start. The new children share the
                // same RuleApiSchemaItemId, so a delete still running could remove them as well.
                await Task.WhenAll(
                    _repository.UpdateOneAsync(Builders<RuleApiSchema>.Filter.Eq(x => x.ItemId, existingSchema.ItemId), updates),
                    _repository.DeleteManyAsync<RuleApiSchemaEndpoint>(x => x.RuleApiSchemaItemId == command.SchemaItemId),
                    _repository.DeleteManyAsync<RuleApiSchemaSecurityRequirement>(x => x.RuleApiSchemaItemId == command.SchemaItemId),
                    _repository.DeleteManyAsync<RuleApiSchemaModel>(x => x.RuleApiSchemaItemId == command.SchemaItemId)
                    );

                // Inserts the freshly derived children. Old and new sets are never merged: an
                // endpoint dropped from the document disappears from the store.
                await Task.WhenAll(
                      _repository.InsertManyAsync<RuleApiSchemaEndpoint>(ruleApiSchemaEndpoints),
                      _repository.InsertManyAsync<RuleApiSchemaSecurityRequirement>(ruleApiSchemaSecurityRequirements),
                      _repository.InsertManyAsync<RuleApiSchemaModel>(ruleApiSchemaModels)
                      );
            }
            catch (Exception exception)
            {
                // On failure after the deletes, the schema can be left with its children removed,
                // and the response records only the stack trace.
                businessResponse.AddErrorMessage("ERROR_UPDATING_EXISTING_SCHEMA", exception.StackTrace);
            }
            return businessResponse;
        }

        /// <summary>
        /// Does not check that the schema exists. An unknown id deletes nothing and still returns
        /// an empty response. There is no try/catch, so repository exceptions reach the caller.
        /// </summary>
        public async Task<BusinessResponse> DeleteSchema(DeleteSchemaCommand command)
        {
            var businessResponse = new BusinessResponse();
            if (string.IsNullOrEmpty(command.SchemaItemId))
            {
                businessResponse.AddErrorMessage("SCHEMA_ITEM_ID_IS_EMPTY", "Schema ItemId is empty");
                return businessResponse;
            }

            // The schema record and its three child sets are removed concurrently, all matched by
            // the same id.
            await Task.WhenAll(
                 _repository.DeleteOneAsync<RuleApiSchema>(x => x.ItemId == command.SchemaItemId),
                 _repository.DeleteManyAsync<RuleApiSchemaEndpoint>(x => x.RuleApiSchemaItemId == command.SchemaItemId),
                 _repository.DeleteManyAsync<RuleApiSchemaSecurityRequirement>(x => x.RuleApiSchemaItemId == command.SchemaItemId),
                 _repository.DeleteManyAsync<RuleApiSchemaModel>(x => x.RuleApiSchemaItemId == command.SchemaItemId)
                 );
            return businessResponse;
        }

        /// <summary>
        /// Empties the model and endpoint collections completely, whatever schema each record
        /// belongs to. Schema records and security requirements are left untouched.
        /// </summary>
        public async Task<BusinessResponse> ClearApiSpec()
        {
            // The two deletes run one after the other. If the first throws, the exception
            // propagates and the endpoints are not cleared.
            await _repository.GetCollection<RuleApiSchemaModel>().DeleteManyAsync(Builders<RuleApiSchemaModel>.Filter.Empty, default);
            await _repository.GetCollection<RuleApiSchemaEndpoint>().DeleteManyAsync(Builders<RuleApiSchemaEndpoint>.Filter.Empty, default);

            return new BusinessResponse();
        }
    }
}
