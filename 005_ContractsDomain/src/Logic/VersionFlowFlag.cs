namespace Contracts.Domain.Logic;

/// <summary>
/// Rejects the only combinations that change a Versioned environment into an update one: editing
/// required metadata with the locked checkbox off, or sending the false/null ordinary update value
/// after Switch to updates has created required base metadata.
/// </summary>
public static class VersionFlowFlag
{
    /// <summary>
    /// Returns null when the change is allowed; for example current true with requested null, or
    /// current false with requested false, both pass.
    /// </summary>
    public static string? CheckGeneralUpdate(bool current, bool? requested) =>
        current && requested == false ? "A Version environment update cannot disable Version flow." :
        !current && requested == true ? "An existing project can only be switched to updates with Switch to updates." : null;
}
