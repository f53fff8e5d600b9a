/*
 * Reports a design sync outcome: success, whether a sync is still needed, and a message.
 */
namespace Contracts.Dto.Design;

public class DesignSyncResultDto
{
    public bool Success { get; set; }

    public bool NeedsSync { get; set; }

    public string Message { get; set; } = string.Empty;
}
