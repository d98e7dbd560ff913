/*
 * Counts of deleted, inserted, matched and modified documents from a bulk write, and whether the
 * server acknowledged it.
 */
namespace AdvanceRule.Core.Repositories.Models
{
    public class BusinessBulkWriteResult
    {
        public long DeletedCount { get; set; }
        public long InsertedCount { get; set; }
        public long MatchedCount { get; set; }
        public long ModifiedCount { get; set; }
        public bool IsAcknowledged { get; set; }
    }
}
