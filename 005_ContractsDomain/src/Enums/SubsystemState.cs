namespace Contracts.Domain.Enums;

/// <summary>
/// Lifecycle state for a subsystem managed by a <see cref="Contracts.Domain.Logic.GenericTools.SubsystemManager"/>.
/// Orchestrators observe this directly; subagents never touch the subsystem.
/// </summary>
public enum SubsystemState
{
    /// <summary>
    /// Idle is zero, so a newly created state reads Idle. Stopped is a separate state from it.
    /// </summary>
    Idle,
    Starting,
    Running,
    Error,
    Stopped,
    Unset = Idle
}
