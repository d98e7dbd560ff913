/*
 * One named field of a schema model, with its type and reference text.
 */
namespace AdvanceRule.Entities.OpenApi.Models
{
    public class FieldEntry
    {
        public string FieldName { get; set; }
        public string Type { get; set; }
        public string Reference { get; set; }
    }
}
