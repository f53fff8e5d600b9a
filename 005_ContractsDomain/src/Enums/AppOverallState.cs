/*
 * Unset is zero, so a field that was never assigned reads as Unset.
 */
namespace Contracts.Domain.Enums;

public enum AppOverallState
{
    Unset,
    Starting,
    Running,
    Degraded,
    Stopping,
    Error
}
