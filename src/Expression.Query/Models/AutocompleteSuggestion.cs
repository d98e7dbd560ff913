/*
 * Pairs a suggestion's text with one of four numbered categories.
 */
namespace Expression.Query.Models
{
    public enum SuggestionType
    {
        Attribute = 1,
        Variable = 2,
        Function = 3,
        ReservedKeywords = 4
    }

    public class AutocompleteSuggestion
    {
        /// <summary>
        /// Defaults to 0, which matches no named member, until it is set.
        /// </summary>
        public SuggestionType Type { get; set; }
        public string Value { get; set; }
    }
}
