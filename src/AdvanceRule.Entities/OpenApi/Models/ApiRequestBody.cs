/*
 * Plain data holder for a request body: whether it is required, plus its content type, schema and
 * description.
 */
namespace AdvanceRule.Entities.OpenApi.Models
{
    public class ApiRequestBody
    {
        public bool Required { get; set; }
        public string ContentType { get; set; }
        public string Schema { get; set; }
        public string Description { get; set; }
    }
}
