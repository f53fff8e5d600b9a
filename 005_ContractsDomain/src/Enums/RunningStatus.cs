/*
 * Nine running states; a zero or unset value reads as Off.
 */
namespace Contracts.Domain.Enums;

public enum RunningStatus
{
    Off,
    Initializing,
    Building,
    Ready,
    Starting,
    Running,
    Errors,
    RunningWithErrors,
    Failed
}
