/*
 * Plain data holder for one response: status code, description, content type and schema, all kept
 * as strings.
 */
namespace AdvanceRule.Entities.OpenApi.Models
{
    public class ApiResponse
    {
        public string StatusCode { get; set; }
        public string Description { get; set; }
        public string ContentType { get; set; }
        public string Schema { get; set; }
    }
}
