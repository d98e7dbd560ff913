/*
 * Turns OpenAPI documents into stored endpoint, security-scheme and model records, then uses those
 * stored endpoint records to make live HTTP calls. GetApiSchemaEndpoints reads the document's
 * security schemes first, through GetApiSchemaSecurityRequirements, so that each operation's
 * requirements can copy their type, location and scheme from them. CallEndpoint later finds an
 * endpoint by operation ID through the repository and logs the call with secret values masked. It
 * then builds a RestSharp request from the endpoint's parameters, security requirements and body
 * definition. The type strings written during extraction ("path", "query", "apikey", "http",
 * "oauth2") are the exact values CallEndpoint compares against, so both sides must change
 * together.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi.Extensions;
using Microsoft.OpenApi.Models;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RuleSchema.Commands;
using AdvanceRule.Entities.OpenApi;
using AdvanceRule.Entities.OpenApi.Models;
using AdvanceRule.Core.Contracts;

namespace RuleSchema.Core.Services;

public class RuleSchemaHelperService
{
    /// <summary>
    /// Repository used both to look up stored endpoint definitions and to insert one call log per
    /// CallEndpoint invocation.
    /// </summary>
    private readonly IAdvanceRuleMongoRepository _advanceRuleMongoRepository;
    public RuleSchemaHelperService(ILogger<RuleSchemaHelperService> logger, IAdvanceRuleMongoRepository repository)
    {
        _advanceRuleMongoRepository = repository;
    }


    /// <summary>
    /// Returns the first stored endpoint whose OperationId matches exactly, or null when none does;
    /// duplicates beyond the first are ignored.
    /// </summary>
    private async Task<RuleApiSchemaEndpoint?> GetEndpointByOperationIdAsync(string operationId)
    {
        return await _advanceRuleMongoRepository.Find<RuleApiSchemaEndpoint>(e => e.OperationId == operationId)
            .FirstOrDefaultAsync();
    }
                
                
    /// <summary>
    /// Resolves the stored endpoint, fills path, query, header, cookie, credential and body values
    /// from the flat parameter dictionary, sends the request and returns the parsed or raw response
    /// content. Any required value that is missing throws before the request is sent. A failed HTTP
    /// status always ends in an exception.
    /// </summary>
    public async Task<string> CallEndpoint(CallEndpointCommand command)
    {
        var operationId = command.OperationId;
        var parameters = command.Parameters;

        // Find the endpoint in MongoDB
        var endpoint = await GetEndpointByOperationIdAsync(operationId);

        // Create endpoint log, with the values of credentials hidden
        var endpointLog = new RuleApiEndpointLog(){
            ItemId = Guid.NewGuid().ToString(),
            CreateDate = DateTime.UtcNow,
            OpenRationId = operationId,
            Parameters = JsonConvert.SerializeObject(parameters?.ToDictionary(p => p.Key, p =>
                p.Key is "password" or "token" || endpoint?.SecurityRequirements.Any(s => s.Name == p.Key) == true ? "***" : p.Value))
        };
        // The log is written before the null check, so a call with an unknown operation ID still
        // leaves a log entry.
        await _advanceRuleMongoRepository.InsertOneAsync(endpointLog);
       
        if (endpoint == null)
        {
            throw new Exception($"Endpoint with operation ID '{operationId}' not found.");
        }

        // Construct base URL
        var url = endpoint.BaseUrl + endpoint.Path;
        
        // Process parameters
        if (parameters == null)
        {
            // An empty dictionary lets the lookups below run without null checks; every optional
            // value then counts as absent.
            parameters = new Dictionary<string, object>();
        }

        
        
        // Replace path parameters in the URL
        foreach (var param in endpoint.Parameters.Where(p => p.In == "path"))
        {
            if (parameters.TryGetValue(param.Name, out var value))
            {
                // The value is URL-escaped before it is substituted, so "/users/{id}" with id "a
                // b" becomes "/users/a%20b"; a null value substitutes an empty segment.
                url = url.Replace($"{{{param.Name}}}", Uri.EscapeDataString(value?.ToString() ?? string.Empty));
            }
            else if (param.Required)
            {
                throw new Exception($"Required path parameter '{param.Name}' is missing.");
            }
        }
        
        // Create REST client
        var client = new RestClient(url);
        
        // Create REST request
        var method = endpoint.HttpMethod.ToUpper() switch
        {
            "GET" => Method.GET,
            "POST" => Method.POST,
            "PUT" => Method.PUT,
            "DELETE" => Method.DELETE,
            "PATCH" => Method.PATCH,
            "HEAD" => Method.HEAD,
            "OPTIONS" => Method.OPTIONS,
            _ => Method.GET
        };
        
        // The stored method is upper-cased first, so "post" maps to POST; any method outside the
        // listed ones is sent as GET.
        var request = new RestRequest(method);
        
        // Add headers
        request.AddHeader("Accept", "application/json");

        // Add query parameters
        foreach (var param in endpoint.Parameters.Where(p => p.In == "query"))
        {
            if (parameters.TryGetValue(param.Name, out var value))
            {
                // Null values are sent as an empty string rather than being skipped, so the
                // parameter name still appears in the query.
                request.AddQueryParameter(param.Name, value?.ToString() ?? string.Empty);
            }
            else if (param.Required)
            {
                throw new Exception($"Required query parameter '{param.Name}' is missing.");
            }
        }
        
        // Handle header parameters
        foreach (var param in endpoint.Parameters.Where(p => p.In == "header"))
        {
            if (parameters.TryGetValue(param.Name, out var value))
            {
                request.AddHeader(param.Name, value?.ToString() ?? string.Empty);
            }
            else if (param.Required)
            {
                throw new Exception($"Required header parameter '{param.Name}' is missing.");
            }
        }
        
        // Handle cookie parameters
        foreach (var param in endpoint.Parameters.Where(p => p.In == "cookie"))
        {
            if (parameters.TryGetValue(param.Name, out var value))
            {
                request.AddCookie(param.Name, value?.ToString() ?? string.Empty);
            }
            else if (param.Required)
            {
                throw new Exception($"Required cookie parameter '{param.Name}' is missing.");
            }
        }
        
       
        // Handle authentication based on security requirements
        foreach (var securityReq in endpoint.SecurityRequirements)
        {
            // Scheme types are compared as the lower-cased strings written by
            // GetApiSchemaSecurityRequirements; a type not handled here, or an apikey whose value
            // is missing, adds no credential and no error.
            if (securityReq.Type == "apikey")
            {
                // API Key authentication
                if (parameters.TryGetValue(securityReq.Name, out var apiKey))
                {
                    // The key is sent under the scheme's own name, in whichever location the
                    // scheme declares; any other location value sends nothing.
                    if (securityReq.In == "header")
                    {
                        request.AddHeader(securityReq.Name, apiKey?.ToString() ?? string.Empty);
                    }
                    else if (securityReq.In == "query")
                    {
                        request.AddQueryParameter(securityReq.Name, apiKey?.ToString() ?? string.Empty);
                    }
                    else if (securityReq.In == "cookie")
                    {
                        request.AddCookie(securityReq.Name, apiKey?.ToString() ?? string.Empty);
                    }
                }
            }
            else if (securityReq.Type == "http")
            {
                // HTTP authentication
                if (securityReq.Scheme == "basic" && 
                    parameters.TryGetValue("username", out var username) && 
                    parameters.TryGetValue("password", out var password))
                {
                    // Basic credentials need both "username" and "password" in the parameters; for
                    // example "u" and "p" give "u:p", which encodes to "Basic dTpw".
                    var authBytes = System.Text.Encoding.UTF8.GetBytes($"{username}:{password}");
                    request.AddHeader("Authorization", $"Basic {Convert.ToBase64String(authBytes)}");
                }
                else if (securityReq.Scheme == "bearer" && 
                         parameters.TryGetValue("token", out var token))
                {
                    // Bearer and OAuth2 both read the single "token" parameter, so an endpoint
                    // with several such requirements writes the same Authorization value more than
                    // once.
                    request.AddHeader("Authorization", $"Bearer {token}");
                }
            }
            else if (securityReq.Type == "oauth2")
            {
                // OAuth2 authentication - assuming access token is passed as a parameter
                if (parameters.TryGetValue("token", out var oauthToken))
                {
                    request.AddHeader("Authorization", $"Bearer {oauthToken}");
                }
            }
        }
        
        // Add request body if applicable
        if (endpoint.RequestBody != null)
        {
            // The body is always taken from the parameter named "body"; when it is absent the
            // request has no body unless the definition marks it required.
            if (parameters.TryGetValue("body", out var body))
            {
                if (endpoint.RequestBody.ContentType == "application/json")
                {
                    // A string body is parsed and re-serialized, so malformed JSON throws here
                    // before any request is sent. A string that parses to null, such as "null",
                    // adds no body at all.
                    if (body is string bodyString)
                    {
                        // Try to deserialize the string JSON to an object
                        var deserializedBody = JsonConvert.DeserializeObject(bodyString);
                        if (deserializedBody != null)
                        {
                            request.AddParameter("application/json", JsonConvert.SerializeObject(deserializedBody), ParameterType.RequestBody);
                        }
                    }
                    else
                    {
                        // Non-string bodies, including dictionaries and JObjects, are serialized
                        // as they are.
                        request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
                    }
                }
                else if (endpoint.RequestBody.ContentType.Contains("form"))
                {
                    // Handle form data
                    if (body is Dictionary<string, object> formData)
                    {
                        foreach (var item in formData)
                        {
                            request.AddParameter(item.Key, item.Value);
                        }
                    }
                    else if (body is JObject formObject)
                    {
                        foreach (var prop in formObject.Properties())
                        {
                            request.AddParameter(prop.Name, prop.Value.ToString());
                        }
                    }
                }
                else
                {
                    // Generic content type
                    request.AddParameter(endpoint.RequestBody.ContentType, body.ToString() ?? string.Empty, ParameterType.RequestBody);
                }
            }
            else if (endpoint.RequestBody.Required)
            {
                throw new Exception("Required request body is missing.");
            }
        }
        // Execute request
        var response = await client.ExecuteAsync(request);
        
        // Process response
        if (response.IsSuccessful)
        {
            try
            {
                // Parse JSON response
                if (!string.IsNullOrEmpty(response.Content))
                {
                    // A non-empty successful response is parsed as JSON. If parsing or the
                    // conversion to the string return type throws, the catch below returns the raw
                    // content instead.
                    var result = JsonConvert.DeserializeObject<dynamic>(response.Content);
                    return result;
                    
                }
                // An empty or null success body yields null, not an empty string.
                return null;
                
            }
            catch
            {
                // If not valid JSON, return raw string
                return response.Content;
            }
        }
        else
        {

            try {
                // A null body makes this throw ArgumentNullException and malformed JSON throws a
                // JsonException; both land in the filtered catch. The exception thrown on the next
                // line matches neither type, so it passes out unchanged.
                var errorObj = JsonConvert.DeserializeObject<dynamic>(response.Content);
                // When the error body parses to null, for example an empty string, the transport
                // error message is used instead.
                throw new Exception($"API call failed with status code {response.StatusCode}: {errorObj ?? response.ErrorMessage}");
                
            }
            catch (Exception exception) when (exception is JsonException or ArgumentNullException)
            {
                
                // Falls back to the transport error message when the error body could not be
                // parsed.
                throw new Exception($"API call failed with status code {response.StatusCode}: {response.ErrorMessage}");
            }
        }
    }
    
    /// <summary>
    /// Flattens every path and method pair in the document into one endpoint record, each with a
    /// new ItemId. The record copies merged parameters, the chosen request and response schemas,
    /// and its operation-level security requirements.
    /// </summary>
    public List<RuleApiSchemaEndpoint> GetApiSchemaEndpoints(OpenApiDocument openApiDocument)
    {
        var securityRequirements = GetApiSchemaSecurityRequirements(openApiDocument);
        // Keys are the security scheme names from the document components, which is what an
        // operation's scheme reference ID is later looked up by.
        var securitySchemeCache = securityRequirements.ToDictionary(s => s.Name, s => s);
        var baseUrls = ExtractBaseUrls(openApiDocument);

        var baseUrl = baseUrls.FirstOrDefault() ?? "http://localhost";
        return openApiDocument.Paths.SelectMany(pathItem =>
        {
            var path = pathItem.Key;
            var result = new List<RuleApiSchemaEndpoint>();
            foreach (var operation in pathItem.Value.Operations)
            {
                var method = operation.Key.ToString().ToUpper();
                var op = operation.Value;

                var operationId = op.OperationId;
                // Operations without an ID get a generated one: GET on "/users/{id}" becomes
                // "get__users_id", because each slash turns into an underscore and the braces are
                // dropped.
                if (string.IsNullOrWhiteSpace(operationId))
                    operationId =
                        $"{method.ToLower()}_{path.Replace("/", "_").Replace("{", "").Replace("}", "")}";

                var endpoint = new RuleApiSchemaEndpoint()
                {
                    ItemId = Guid.NewGuid().ToString(),
                    OperationId = operationId,
                    Path = path,
                    HttpMethod = method,
                    Summary = op.Summary,
                    Description = op.Description,
                    BaseUrl = baseUrl,
                    Tags = op.Tags?.Select(t => t.Name).ToArray() ?? Array.Empty<string>()
                };

                foreach (var openApiParameter in op.Parameters)
                {
                    var parameter = new ApiParameter()
                    {
                        Name = openApiParameter.Name,
                        In = openApiParameter.In.ToString().ToLower(),
                        Required = openApiParameter.Required,
                        Description = openApiParameter.Description,
                        AllowEmptyValue = openApiParameter.AllowEmptyValue,
                    };

                    if (openApiParameter.Schema != null)
                    {
                        // The full schema is kept as OpenAPI 3.0 JSON text. Type and Format are
                        // copied only when the schema declares a type, so referenced schemas keep
                        // a null Type.
                        parameter.Schema = openApiParameter.Schema.SerializeAsJson(OpenApiSpecVersion.OpenApi3_0);
                        if (openApiParameter.Schema.Type != null)
                        {
                            parameter.Type = openApiParameter.Schema.Type;
                            parameter.Format = openApiParameter.Schema.Format;
                        }
                    }

                    endpoint.Parameters.Add(parameter);
                }

                // Path-level parameters are added only when the operation has no parameter with
                // the same name and location, so operation definitions override shared ones.
                if (pathItem.Value.Parameters != null)
                {
                    foreach (var parameter in pathItem.Value.Parameters)
                    {
                        if (!endpoint.Parameters.Any(p =>
                                p.Name == parameter.Name && p.In == parameter.In.ToString()?.ToLower()))
                        {
                            var parameterObj = new ApiParameter()
                            {
                                Name = parameter.Name,
                                In = parameter.In.ToString().ToLower(),
                                Required = parameter.Required,
                                Description = parameter.Description,
                                AllowEmptyValue = parameter.AllowEmptyValue,
                            };

                            if (parameter.Schema != null)
                            {
                                parameterObj.Schema = parameter.Schema.SerializeAsJson(OpenApiSpecVersion.OpenApi3_0);
                                if (parameter.Schema.Type != null)
                                {
                                    parameterObj.Type = parameter.Schema.Type;
                                    parameterObj.Format = parameter.Schema.Format;
                                }
                            }

                            endpoint.Parameters.Add(parameterObj);
                        }
                    }
                }

                // Request Body
                if (op.RequestBody != null)
                {
                    // With several media types, JSON is preferred, then the two form types, then
                    // whichever comes first. If no entry matches or its schema is null, the
                    // endpoint keeps no request body.
                    var contentType = SelectBestContentType(op.RequestBody.Content.Keys);
                    if (op.RequestBody.Content.TryGetValue(contentType, out var media) && media.Schema != null)
                    {
                        endpoint.RequestBody = new ApiRequestBody()
                        {
                            Required = op.RequestBody.Required,
                            ContentType = contentType,
                            Description = op.RequestBody.Description
                        };

                        try
                        {
                            // If schema serialization throws, the error is written to the console
                            // and the request body stays defined without a schema.
                            endpoint.RequestBody.Schema =
                                op.RequestBody.Content[contentType].Schema.SerializeAsJson(OpenApiSpecVersion.OpenApi3_0);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }
                }

                // Responses
                foreach (var response in op.Responses)
                {
                    var statusCode = response.Key;
                    var responseObj = response.Value;

                    var apiResponse = new ApiResponse()
                    {
                        StatusCode = statusCode,
                        Description = responseObj.Description
                    };

                    // Responses without content keep only their status code and description.
                    if (responseObj.Content != null && responseObj.Content.Count > 0)
                    {
                        var contentType = SelectBestContentType(responseObj.Content.Keys);
                        if (responseObj.Content.TryGetValue(contentType, out var media) && media.Schema != null)
                        {
                            apiResponse.ContentType = contentType;
                            try
                            {
                                apiResponse.Schema = op.Responses[statusCode].Content[contentType].Schema.SerializeAsJson(OpenApiSpecVersion.OpenApi3_0);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                            }
                        }
                    }

                    // Keyed by status code string such as "200" or "default"; a repeated key would
                    // overwrite the earlier entry.
                    endpoint.Responses[statusCode] = apiResponse;
                }

                // Security Requirements for this specific operation
                if (op.Security != null && op.Security.Count > 0)
                {
                    foreach (var securityReq in op.Security)
                    {
                        foreach (var scheme in securityReq.Keys)
                        {
                            var schemeName = scheme.Reference.Id;
                            // Scheme references missing from the components cache are skipped
                            // silently.
                            if (securitySchemeCache.TryGetValue(schemeName, out var apiScheme))
                            {
                                var securityRequirement = new RuleApiSchemaSecurityRequirement()
                                {
                                    ItemId = Guid.NewGuid().ToString(),
                                    Name = apiScheme.Name,
                                    Type = apiScheme.Type,
                                    In = apiScheme.In,
                                    Scheme = apiScheme.Scheme,
                                    Scopes = securityReq[scheme].ToList()
                                };

                                endpoint.SecurityRequirements.Add(securityRequirement);
                            }
                        }
                    }
                }

                result.Add(endpoint);
            }

            return result;
        }).ToList();
    }
    
    /// <summary>
    /// Maps each component security scheme to a requirement record named by its component key. The
    /// result is an empty list when the document has no components or no schemes.
    /// </summary>
    public List<RuleApiSchemaSecurityRequirement> GetApiSchemaSecurityRequirements(OpenApiDocument openApiDocument)
    {
        var schemes = openApiDocument.Components?.SecuritySchemes?.Select(s => new RuleApiSchemaSecurityRequirement()
        {
            ItemId = Guid.NewGuid().ToString(),
            Name = s.Key,
            Type = s.Value.Type.ToString().ToLower(),
            In = s.Value.Type switch
            {
                SecuritySchemeType.ApiKey => s.Value.In.ToString().ToLower(),
                _ => null
            },
            Scheme = s.Value.Type switch
            {
                SecuritySchemeType.Http => s.Value.Scheme,
                _ => null
            },
            Scopes = s.Value.Type switch
            {
                SecuritySchemeType.OAuth2 => s.Value.Flows?.Implicit?.Scopes != null
                    ? s.Value.Flows.Implicit.Scopes.Keys.ToList()
                    : s.Value.Flows?.Password?.Scopes != null
                        ? s.Value.Flows.Password.Scopes.Keys.ToList()
                        : s.Value.Flows?.ClientCredentials?.Scopes != null
                            ? s.Value.Flows.ClientCredentials.Scopes.Keys.ToList()
                            : s.Value.Flows?.AuthorizationCode?.Scopes != null
                                ? s.Value.Flows.AuthorizationCode.Scopes.Keys.ToList()
                                : null,
                _ => null
            }
        }).ToList();
        return schemes ?? new List<RuleApiSchemaSecurityRequirement>();
    }
    
    /// <summary>
    /// Builds one model per component schema, keeping only its primitive-typed properties as
    /// fields. The result is an empty list when the document defines no component schemas.
    /// </summary>
    public List<RuleApiSchemaModel> GetRuleApiSchemaModels(OpenApiDocument openApiDocument)
    {
        var schemes = openApiDocument.Components?.Schemas?.Select(schemaPair =>
        {
            var schemaName = schemaPair.Key;
            var openApiSchema = schemaPair.Value;
            
            var apiSchemaModel = new RuleApiSchemaModel()
            {
                ItemId = Guid.NewGuid().ToString(),
                SchemaName = schemaName,
                Fields = new List<FieldEntry>()
            };

            if (openApiSchema.Properties != null)
            {
                foreach (var property in openApiSchema.Properties)
                {
                    var propertyName = property.Key;
                    var propertySchema = property.Value;
                    
                    // A property with no declared type is treated as "object" and is therefore
                    // left out.
                    var propertyType = propertySchema.Type ?? "object";
                    string? reference = null;
                    
                    if (propertySchema.Reference != null)
                    {
                        // Referenced properties are marked "reference" so the filter below
                        // excludes them whatever their declared type.
                        propertyType = "reference";
                        reference = propertySchema.Reference.Id;
                    }
                   
                    // Only scalar types such as "string", "integer", "number" or "boolean" become
                    // fields; nested objects, arrays and references are dropped.
                    if (propertyType != "reference" && propertyType != "array" && propertyType != "object")
                    {
                        apiSchemaModel.Fields.Add(new FieldEntry(){
                            FieldName = propertyName, 
                            Type = propertyType ,
                            Reference =  reference
                            });
                    }
                }
            }
            return apiSchemaModel;
        }).ToList();
        return schemes ?? new List<RuleApiSchemaModel>();
    }

    /// <summary>
    /// Picks one media type by fixed priority: JSON, then URL-encoded form, then multipart form,
    /// then the first listed. An empty collection returns "application/json", which callers then
    /// fail to find and so skip.
    /// </summary>
    private static string SelectBestContentType(ICollection<string> contentTypes)
    {
        if (contentTypes.Contains("application/json"))
            return "application/json";

        if (contentTypes.Contains("application/x-www-form-urlencoded"))
            return "application/x-www-form-urlencoded";

        if (contentTypes.Contains("multipart/form-data"))
            return "multipart/form-data";

        // "First" depends on the collection's enumeration order when none of the preferred types
        // is present.
        return contentTypes.Any() ? contentTypes.First() : "application/json";
    }
    
    /// <summary>
    /// Turns each server entry into an absolute URL in document order. An empty server list gives
    /// an empty list, which makes GetApiSchemaEndpoints use its localhost default.
    /// </summary>
    private static List<string?> ExtractBaseUrls(OpenApiDocument openApiDocument)
    {
        return openApiDocument.Servers.Select(server =>
        {
            string url = server.Url;

            // Ensure it has scheme
            if (!url.StartsWith("http"))
            {
                // Any URL not starting with "http", such as a relative "/v1", is prefixed with
                // this fixed https host.
                url = $"https://api.example.com{url}";
            }

            // Replace server variables with defaults
            if (url.Contains('{'))
            {
                // Each "{name}" placeholder is replaced by that variable's default value.
                // Placeholders without a matching server variable stay in the URL as written.
                foreach (var variable in server.Variables)
                {
                    var placeholder = $"{{{variable.Key}}}";
                    var defaultValue = variable.Value.Default;
                    url = url.Replace(placeholder, defaultValue);
                }
            }

            return url;
        }).ToList();
    }


}
