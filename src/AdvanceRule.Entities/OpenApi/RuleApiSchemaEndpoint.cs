/*
 * Root entity for one API operation. It holds the operation's id, path, HTTP method, summary and
 * description, along with its parameters and request body. It also keeps responses keyed by
 * string, security requirements, a base URL and a RuleApiSchemaItemId string.
 */
using System.Collections.Generic;
using AdvanceRule.Entities.OpenApi.Models;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace AdvanceRule.Entities.OpenApi
{
    public class RuleApiSchemaEndpoint : BlocksRootEntityBase
    {
        public string OperationId { get; set; }
        public string Path { get; set; }              
        public string HttpMethod { get; set; }                
        public string Summary { get; set; }                   
        public string Description { get; set; }               
        /// <summary>
        /// Parameters, Responses and SecurityRequirements start as empty collections, so code can
        /// add to a freshly created instance directly.
        /// </summary>
        public List<ApiParameter> Parameters { get; set; } = new(); 
        public ApiRequestBody RequestBody { get; set; }               
        public Dictionary<string, ApiResponse> Responses { get; set; } = new();
        public string BaseUrl { get; set; }                 
        public string RuleApiSchemaItemId { get; set; }

        public List<RuleApiSchemaSecurityRequirement> SecurityRequirements { get; set; } = new List<RuleApiSchemaSecurityRequirement>();
    }
}
