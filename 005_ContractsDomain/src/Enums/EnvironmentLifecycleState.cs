namespace Contracts.Domain.Enums;

/// <summary>
/// Environment lifecycle states; Provisioning is zero and so the default value.
/// </summary>
public enum EnvironmentLifecycleState
{
    Provisioning,
    ReadyForConfiguration,
    Ready,
    Live,
    Deleting,
    Deleted
}
