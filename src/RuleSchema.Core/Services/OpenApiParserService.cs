/*
 * Imports an OpenAPI document from a URL into MongoDB as three collections that are replaced
 * wholesale: endpoints, security schemes and simplified component schemas. ProcessApiSpecDoc
 * checks the URL and downloads the text, then hands the same string to two independent readers:
 * ParseAndStoreOpenApiDocument uses the Microsoft.OpenApi object model, and
 * ConvertOpenApiComponentsToGenericSchemas walks the raw JSON with System.Text.Json. Inside the
 * first reader, the security scheme pass must run before the path pass, because endpoint security
 * entries are resolved through the instance-level cache that the first pass fills. Each store step
 * deletes all existing documents of its type before inserting the new ones, so an import replaces
 * the previous one rather than merging with it.
 */
using AdvanceRule.Core.Contracts;
using AdvanceRule.Entities.OpenApi;
using AdvanceRule.Entities.OpenApi.Models;
using AdvanceRule.Shared.Models;
using Newtonsoft.Json;
using RuleSchema.Commands;
using System.Text.Json;

using Microsoft.OpenApi.Extensions;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.Readers;
using MongoDB.Driver;
using JsonException = Newtonsoft.Json.JsonException;

namespace RuleSchema.Core.Services
{
    /// <summary>
    /// Holds a per-instance scheme cache that ParseAndStoreOpenApiDocument rebuilds on each call,
    /// so one instance carries state between the security pass and the endpoint pass of a single
    /// parse.
    /// </summary>
    public class OpenApiParserService
    {
        private readonly IAdvanceRuleMongoRepository _repository;
        /// <summary>
        /// Keyed by the scheme's name under components.securitySchemes; endpoint requirements are
        /// looked up here by reference id, so a requirement naming a scheme absent from components
        /// is skipped.
        /// </summary>
        private readonly Dictionary<string, RuleApiSchemaSecurityRequirement> _securitySchemeCache;
        /// <summary>
        /// Consulted only to decide whether the requested document URL may be fetched.
        /// </summary>
        private readonly IBusinessConfiguration _businessConfiguration;

        /// <summary>
        /// The cache starts empty and lives as long as the service instance.
        /// </summary>
        public OpenApiParserService(IAdvanceRuleMongoRepository repository, IBusinessConfiguration businessConfiguration)
        {
            _repository = repository;
            _businessConfiguration = businessConfiguration;
            _securitySchemeCache = new Dictionary<string, RuleApiSchemaSecurityRequirement>();
        }

        /// <summary>
        /// Returns an error response for an empty or disallowed URL without any network call;
        /// otherwise downloads the document, stores endpoints and security schemes, then stores
        /// component schemas. Failures while parsing or storing are written to the console and
        /// rethrown, so callers get exceptions rather than error messages for those cases.
        /// </summary>
        public async Task<BusinessResponse> ProcessApiSpecDoc(ProcessApiSpecDocCommand command)
        {
            var response = new BusinessResponse();

            // Null and empty both fail here; a whitespace-only URL passes on to the host check.
            if (string.IsNullOrEmpty(command.DocumentUrl))
            {
                response.AddErrorMessage("DOCUMENT_URL_IS_EMPTY", "DocumentUrl is empty");
                return response;
            }
            if (!_businessConfiguration.IsAllowedDocumentUrl(command.DocumentUrl))
            {
                response.AddErrorMessage("DOCUMENT_URL_NOT_ALLOWED", "DocumentUrl host is not allowed");
                return response;
            }

            using var httpClient = new HttpClient();
            // GetStringAsync throws on a non-success status code, and this call sits outside the
            // try block, so download failures propagate without the console logging below.
            string? openApiJson = await httpClient.GetStringAsync(command.DocumentUrl);

            try
            {
                
                // Runs before the component conversion; when parsing reports errors it throws, the
                // conversion step never runs, and the schema collection is left as it was.
                var endpointsProcessed = await ParseAndStoreOpenApiDocument(openApiJson);

                Console.WriteLine($"Successfully stored {endpointsProcessed} endpoints in MongoDB.");

                await ConvertOpenApiComponentsToGenericSchemas(openApiJson);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }

            // A fresh response is returned on success, so it carries no error messages.
            return new BusinessResponse();
        }


        /// <summary>
        /// Returns the number of operations stored, which equals the number of endpoint documents
        /// inserted. Nothing is written to MongoDB until every path has been read, so a document
        /// with diagnostic errors, or one that throws while being mapped, leaves the existing
        /// collections as they were.
        /// </summary>
        private async Task<int> ParseAndStoreOpenApiDocument(string openApiJson)
        {
            // Configure reader settings
            var readerSettings = new OpenApiReaderSettings();

            var reader = new OpenApiStringReader(readerSettings);

            // Parse the OpenAPI document
            var openApiDocument = reader.Read(openApiJson, out var diagnostic);

            // Only errors abort; diagnostic warnings are ignored.
            if (diagnostic.Errors.Any())
            {
                throw new Exception(
                    $"OpenAPI document parsing errors: {string.Join(", ", diagnostic.Errors)}");
            }

            // Get the base URL from servers section
            var baseUrl = openApiDocument.Servers?.Count > 0
                ? openApiDocument.Servers[0].Url
                : "https://api.example.com";

            // Make sure the base URL has http/https
            if (!baseUrl.StartsWith("http"))
            {
                baseUrl = "https://api.example.com" + baseUrl;
            }

            // Replace any variables in the base URL
            if (baseUrl.Contains('{'))
            {
                foreach (var variable in openApiDocument.Servers[0].Variables)
                {
                    var placeholder = "{" + variable.Key + "}";
                    var value = variable.Value.Default;
                    baseUrl = baseUrl.Replace(placeholder, value);
                }
            }

            var schemes = new List<RuleApiSchemaSecurityRequirement>();
            var endpoints = new List<RuleApiSchemaEndpoint>();
            // Cleared before refilling so that schemes from a previously parsed document cannot be
            // matched by this document's endpoints.
            _securitySchemeCache.Clear();

            // Process security schemes
            if (openApiDocument.Components?.SecuritySchemes != null)
            {
                foreach (var securityScheme in openApiDocument.Components.SecuritySchemes)
                {
                    // Type is the enum name lowercased, so ApiKey gives "apikey" and OAuth2 gives
                    // "oauth2"; other scheme types, such as OpenIdConnect, keep only name and
                    // type. Each import assigns a new GUID ItemId.
                    var scheme = new RuleApiSchemaSecurityRequirement
                    {
                        ItemId = Guid.NewGuid().ToString(),
                        Name = securityScheme.Key,
                        Type = securityScheme.Value.Type.ToString().ToLower()
                    };

                    // Set specific properties based on type
                    if (securityScheme.Value.Type == SecuritySchemeType.ApiKey)
                    {
                        // The location is the enum name lowercased, such as "header" or "query".
                        scheme.In = securityScheme.Value.In.ToString().ToLower();
                    }
                    else if (securityScheme.Value.Type == SecuritySchemeType.Http)
                    {
                        scheme.Scheme = securityScheme.Value.Scheme;
                    }
                    else if (securityScheme.Value.Type == SecuritySchemeType.OAuth2)
                    {
                        // Only the scopes of the first flow present are kept, checked in the order
                        // implicit, password, client credentials, authorization code; scopes of
                        // any later flow in the same scheme are not recorded.
                        if (securityScheme.Value.Flows.Implicit?.Scopes != null)
                        {
                            scheme.Scopes = securityScheme.Value.Flows.Implicit.Scopes.Keys.ToList();
                        }
                        else if (securityScheme.Value.Flows.Password?.Scopes != null)
                        {
                            scheme.Scopes = securityScheme.Value.Flows.Password.Scopes.Keys.ToList();
                        }
                        else if (securityScheme.Value.Flows.ClientCredentials?.Scopes != null)
                        {
                            scheme.Scopes = securityScheme.Value.Flows.ClientCredentials.Scopes.Keys.ToList();
                        }
                        else if (securityScheme.Value.Flows.AuthorizationCode?.Scopes != null)
                        {
                            scheme.Scopes = securityScheme.Value.Flows.AuthorizationCode.Scopes.Keys.ToList();
                        }
                    }

                    // Keep the scheme to store it in MongoDB
                    schemes.Add(scheme);

                    // Cache the scheme for later reference
                    _securitySchemeCache[securityScheme.Key] = scheme;
                }
            }

            // Incremented once per operation, so it equals endpoints.Count when returned.
            var endpointCount = 0;

            // Process each path and operation
            foreach (var pathItem in openApiDocument.Paths)
            {
                var path = pathItem.Key;

                // Each HTTP operation on a path becomes its own endpoint document, so a path with
                // GET and POST yields two.
                foreach (var operation in pathItem.Value.Operations)
                {
                    // The operation type enum name is uppercased, so Get becomes "GET".
                    var httpMethod = operation.Key.ToString().ToUpper();
                    var apiOperation = operation.Value;

                    // Generate operation ID if not specified
                    var operationId = apiOperation.OperationId;
                    if (string.IsNullOrWhiteSpace(operationId))
                    {
                        // Example: GET on "/pets/{petId}" gives "get" + "_" + "_pets_petId", that
                        // is "get__pets_petId".
                        operationId = httpMethod.ToLower() + "_" + path.Replace("/", "_").Replace("{", "").Replace("}", "");
                    }

                    // Create endpoint document
                    var endpoint = new RuleApiSchemaEndpoint
                    {
                        ItemId = Guid.NewGuid().ToString(),
                        OperationId = operationId,
                        Path = path,
                        HttpMethod = httpMethod,
                        Summary = apiOperation.Summary,
                        Description = apiOperation.Description,
                        Tags = apiOperation.Tags?.Select(t => t.Name).ToArray() ?? Array.Empty<string>(),
                        BaseUrl = baseUrl
                    };

                    // Process parameters (at the operation level)
                    foreach (var parameter in apiOperation.Parameters)
                    {
                        // Operation-level parameters are added first, so they win over path-level
                        // parameters with the same name and location in the check further down.
                        var apiParameter = new ApiParameter
                        {
                            Name = parameter.Name,
                            In = parameter.In.ToString().ToLower(),
                            Required = parameter.Required,
                            Description = parameter.Description,
                            AllowEmptyValue = parameter.AllowEmptyValue
                        };

                        // Extract schema type information
                        if (parameter.Schema != null)
                        {
                            // The whole parameter schema is kept as OpenAPI 3.0 JSON text, so
                            // nested structure survives even though only the top-level type and
                            // format are copied out below.
                            apiParameter.Schema = parameter.Schema.SerializeAsJson(OpenApiSpecVersion.OpenApi3_0);

                            // Store primitive type info for easier access
                            if (parameter.Schema.Type != null)
                            {
                                // When the schema has no type, Type stays unset and Format is not
                                // copied either.
                                apiParameter.Type = parameter.Schema.Type;
                                apiParameter.Format = parameter.Schema.Format;
                            }
                        }

                        endpoint.Parameters.Add(apiParameter);
                    }

                    // Path item level parameters (applying to all operations)
                    if (pathItem.Value.Parameters != null)
                    {
                        foreach (var parameter in pathItem.Value.Parameters)
                        {
                            // Check if this parameter already exists in the operation parameters
                            if (!endpoint.Parameters.Any(p => p.Name == parameter.Name && p.In == parameter.In.ToString()?.ToLower()))
                            {
                                var apiParameter = new ApiParameter
                                {
                                    Name = parameter.Name,
                                    In = parameter.In.ToString().ToLower(),
                                    Required = parameter.Required,
                                    Description = parameter.Description,
                                    AllowEmptyValue = parameter.AllowEmptyValue
                                };

                                // Extract schema type information
                                if (parameter.Schema != null)
                                {
                                    apiParameter.Schema = parameter.Schema.SerializeAsJson(OpenApiSpecVersion.OpenApi3_0);

                                    // Store primitive type info for easier access
                                    if (parameter.Schema.Type != null)
                                    {
                                        apiParameter.Type = parameter.Schema.Type;
                                        apiParameter.Format = parameter.Schema.Format;
                                    }
                                }

                                endpoint.Parameters.Add(apiParameter);
                            }
                        }
                    }

                    // Process request body
                    if (apiOperation.RequestBody != null)
                    {
                        // Prefer JSON content type if available
                        var contentType = SelectBestContentType(apiOperation.RequestBody.Content.Keys);

                        // When the chosen content type has no schema, no request body is recorded
                        // at all, even if the body is marked required.
                        if (apiOperation.RequestBody.Content.TryGetValue(contentType, out var requestContent) && requestContent.Schema != null)
                        {
                            endpoint.RequestBody = new ApiRequestBody
                            {
                                Required = apiOperation.RequestBody.Required,
                                ContentType = contentType,
                                Description = apiOperation.RequestBody.Description
                            };

                            // Serialize schema more carefully, handling both reference and inline schemas
                            try
                            {
                                // A schema that fails to serialize is logged and skipped, leaving
                                // the request body with its required flag, content type and
                                // description but no schema.
                                endpoint.RequestBody.Schema = requestContent.Schema!.SerializeAsJson(OpenApiSpecVersion.OpenApi3_0);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                            }
                        }
                    }

                    // Process responses
                    foreach (var response in apiOperation.Responses)
                    {
                        // Keys are status code strings as written in the document, such as "200"
                        // or "default".
                        var statusCode = response.Key;
                        var openApiResponse = response.Value;

                        var apiResponse = new ApiResponse
                        {
                            StatusCode = statusCode,
                            Description = openApiResponse.Description
                        };

                        // Responses without content, such as a 204, are still stored, with only a
                        // status code and a description.
                        if (openApiResponse.Content != null && openApiResponse.Content.Count > 0)
                        {
                            // Prefer JSON content type if available
                            var contentType = SelectBestContentType(openApiResponse.Content.Keys);

                            if (openApiResponse.Content.TryGetValue(contentType, out var content) && content.Schema != null)
                            {
                                apiResponse.ContentType = contentType;

                                try
                                {
                                    apiResponse.Schema = content.Schema.SerializeAsJson(OpenApiSpecVersion.OpenApi3_0);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine(e);
                                }
                            }
                        }

                        // Indexer assignment overwrites rather than throwing on a repeated key;
                        // the keys come from the document's response map, so each appears once.
                        endpoint.Responses[statusCode] = apiResponse;
                    }

                    // Process security requirements
                    if (apiOperation.Security != null && apiOperation.Security.Count > 0)
                    {
                        // Requirements are read from the operation only; the document's top-level
                        // security list is not consulted here.
                        foreach (var securityRequirement in apiOperation.Security)
                        {
                            foreach (var scheme in securityRequirement.Keys)
                            {
                                // The requirement key is a scheme reference, and its id is the
                                // component name used as the cache key.
                                var schemeName = scheme.Reference.Id;

                                // If this scheme exists in our cache, add it to the endpoint
                                if (_securitySchemeCache.TryGetValue(schemeName, out var securityScheme))
                                {
                                    // Type, location and HTTP scheme are copied from the cached
                                    // component, but scopes come from this operation's requirement
                                    // instead of the component's scope list; the endpoint entry
                                    // gets its own GUID, distinct from the stored scheme's.
                                    var endpointSecurity = new RuleApiSchemaSecurityRequirement
                                    {
                                        ItemId = Guid.NewGuid().ToString(),
                                        Name = securityScheme.Name,
                                        Type = securityScheme.Type,
                                        In = securityScheme.In,
                                        Scheme = securityScheme.Scheme,
                                        Scopes = securityRequirement[scheme].ToList() // Add any specific scopes for this operation
                                    };

                                    endpoint.SecurityRequirements.Add(endpointSecurity);
                                }
                            }
                        }
                    }

                    // Keep the endpoint to store it in MongoDB
                    endpoints.Add(endpoint);
                    endpointCount++;
                }
            }

            // Clear existing collections if needed, once the whole document has been read
            await _repository.GetCollection<RuleApiSchemaEndpoint>().DeleteManyAsync(Builders<RuleApiSchemaEndpoint>.Filter.Empty);
            // Both collections are emptied with the empty filter, which matches every document,
            // before schemes and then endpoints are inserted.
            await _repository.GetCollection<RuleApiSchemaSecurityRequirement>().DeleteManyAsync(Builders<RuleApiSchemaSecurityRequirement>.Filter.Empty);
            await _repository.InsertManyAsync(schemes);
            await _repository.InsertManyAsync(endpoints);

            return endpointCount;
        }

        // Helper method to select the best content type for responses
        private static string SelectBestContentType(ICollection<string> contentTypes)
        {
            // Preferred order of content types
            if (contentTypes.Contains("application/json"))
            {
                // JSON wins whenever it is present, then form-urlencoded, then multipart, whatever
                // order the document lists them in.
                return "application/json";
            }
            
            if (contentTypes.Contains("application/x-www-form-urlencoded"))
            {
                return "application/x-www-form-urlencoded";
            }
            
            if (contentTypes.Contains("multipart/form-data"))
            {
                // Past the three preferred types, {"text/plain", "application/xml"} yields the
                // first key in the collection's order; an empty collection yields
                // "application/json", which the callers' TryGetValue then fails to find, so
                // nothing is recorded.
                return "multipart/form-data";
            }
            
            // If none of the preferred types are found, return the first available type
            return contentTypes.Any() ? contentTypes.First() : "application/json";
        }

        /// <summary>
        /// Reads components.schemas straight from the raw JSON rather than from the parsed model,
        /// producing one flat model per named schema that holds only its directly typed scalar
        /// properties. The model collection is emptied and refilled; a document without components
        /// or schemas therefore clears it and passes an empty list to InsertManyAsync.
        /// </summary>
        private async Task ConvertOpenApiComponentsToGenericSchemas(string openApiJson)
        {
            // Parse the JSON text into a JsonDocument
            List<RuleApiSchemaModel>? rawSchemas = new List<RuleApiSchemaModel>();

            using var doc = JsonDocument.Parse(openApiJson);

            try
            {
                // Navigate to "components" → "schemas"
                if (doc.RootElement.TryGetProperty("components", out var components) &&
                    components.TryGetProperty("schemas", out var schemas))
                {
                    // For each property in "schemas" (each named schema)
                    foreach (var schemaProp in schemas.EnumerateObject())
                    {
                        // The schema name is the key under components.schemas, such as "Pet".
                        string schemaName = schemaProp.Name;
                        JsonElement schemaValue = schemaProp.Value;

                        // Create the generic model object
                        var model = new RuleApiSchemaModel
                        {
                            ItemId = Guid.NewGuid().ToString(),
                            SchemaName = schemaName,
                            Fields = new List<FieldEntry>()
                        };

                        // Navigate to "properties" (inside each schema)
                        if (schemaValue.TryGetProperty("properties", out var propsElement))
                        {
                            // Enumerate each property under "properties"
                            foreach (var fieldProp in propsElement.EnumerateObject())
                            {
                                // Defaults
                                var type = "object";
                                // "type" takes priority over "$ref" when both are present; a
                                // property with neither, such as one using allOf, keeps the
                                // default "object" and is dropped by the filters below.
                                string? reference = null;

                                // If property has a "type", use that
                                if (fieldProp.Value.TryGetProperty("type", out var typeElement))
                                {
                                    // A JSON null type also falls back to "object".
                                    type = typeElement.GetString() ?? "object";
                                }
                                // Otherwise, check for "$ref"
                                else if (fieldProp.Value.TryGetProperty("$ref", out var refElement))
                                {
                                    type = "reference";
                                    var fullRef = refElement.GetString();
                                    if (fullRef != null)
                                    {
                                        // Example: "#/components/schemas/Petition" → take last segment
                                        var parts = fullRef.Split('/');
                                        // Split returns at least one element, so this check always
                                        // passes, and a ref with no slash is kept whole.
                                        if (parts.Length > 0)
                                            reference = parts.Last();
                                    }
                                }

                                // Add to the FieldEntries list
                                model.Fields.Add(new FieldEntry
                                {
                                    FieldName = fieldProp.Name,
                                    Type = type,
                                    Reference = reference
                                });

                                // These filters run after every Add, so only fields whose type is
                                // not reference, array or object survive, and their Reference is
                                // always null. With properties id (integer), owner ($ref) and tags
                                // (array), only id is stored; reassigning a filtered list on each
                                // pass gives the same result as filtering once after the loop.
                                model.Fields = model.Fields.Where(x => x.Type != "reference").ToList();
                                model.Fields = model.Fields.Where(x => x.Type != "array").ToList();
                                model.Fields = model.Fields.Where(x => x.Type != "object").ToList();
                            }
                        }

                        // Add this model into our list
                        rawSchemas.Add(model);
                    }
                }

                // The whole model collection is replaced with this import's schemas, each carrying
                // a new GUID ItemId.
                await _repository.GetCollection<RuleApiSchemaModel>().DeleteManyAsync(Builders<RuleApiSchemaModel>.Filter.Empty);
                await _repository.InsertManyAsync(rawSchemas);
            }
            catch (JsonException ex)
            {
                // Handle exceptions related to JSON parsing
                Console.WriteLine("Error parsing OpenAPI JSON: " + ex.Message);
            }
        }
    }
}
