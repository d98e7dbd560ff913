/*
 * One API operation parameter: name, where it is sent (In), whether required or allowed empty, and
 * its schema, type and format as strings.
 */
namespace AdvanceRule.Entities.OpenApi.Models
{
    public class ApiParameter
    {
        public string Name { get; set; }
        public string In { get; set; }
        public bool Required { get; set; }
        public string Description { get; set; }
        public bool AllowEmptyValue { get; set; }
        public string Schema { get; set; }
        public string Type { get; set; }
        public string Format { get; set; }
    }
}
