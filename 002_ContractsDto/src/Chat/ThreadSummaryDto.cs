/*
 * Gives a thread's id as a Guid, not a string, and its last update time.
 */
namespace Contracts.Dto.Chat;

public class ThreadSummaryDto
{
    public Guid ThreadId { get; set; }
    public DateTime LastUpdated { get; set; }
}
