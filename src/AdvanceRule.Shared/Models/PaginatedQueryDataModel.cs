/*
 * One page of results with paging metadata; Results starts as an empty array rather than null.
 */
namespace AdvanceRule.Shared.Models
{
    public class PaginatedQueryDataModel<T>
    {
        public IReadOnlyList<T> Results { get; set; } = Array.Empty<T>();
        public int TotalCount { get; set; }
        public int PageSize { get; set; }
        public int PageNumber { get; set; }
        public int TotalPage { get; set; }
        public int From { get; set; }
        public int To { get; set; }
    }
}
