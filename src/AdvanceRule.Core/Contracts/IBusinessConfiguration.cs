/*
 * Gives the database name, possibly null, and rules which document URLs may be fetched.
 */
namespace AdvanceRule.Core.Contracts
{
    public interface IBusinessConfiguration
    {
        string? DbName { get; }
        bool IsAllowedDocumentUrl(string url);
    }
}
