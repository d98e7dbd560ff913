/*
 * Base for commands; each instance gets a fresh GUID correlation id.
 */
namespace AdvanceRule.Shared.Models
{
    public abstract class BaseCommand
    {
        public string MessageCorRelationId { get; set; } = Guid.NewGuid().ToString();
    }
}
