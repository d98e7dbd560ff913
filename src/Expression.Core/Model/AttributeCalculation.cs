/*
 * Holds a condition and the calculations for its true and false cases.
 */
namespace Expression.Core.Model
{
    public class AttributeCalculation
    {
        public string? Condition { get; set; }
        public string? TrueCalculation { get; set; }
        public string? FalseCalculation { get; set; }
    }
}
