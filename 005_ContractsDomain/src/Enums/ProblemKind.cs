namespace Contracts.Domain.Enums;

/// <summary>
/// Why the user is being asked to help diagnose / fix something.
/// </summary>
public enum ProblemKind
{
    /// <summary>The dev server surfaced a build (compile/analyzer) error.</summary>
    Build,

    /// <summary>The app is running but something is broken (runtime error,
    /// missing data, wrong behavior captured by the captive browser).</summary>
    Runtime,

    /// <summary>Missing credentials, misconfigured URLs, or setup that the
    /// user can only do themselves.</summary>
    Setup,

    /// <summary>Guidance on a manual / ambiguous in-app process the user has to
    /// step through (e.g. sign-up confirmation emails).</summary>
    Process,
    BackendRuntimeError = Runtime,
    BuildError = Build,
    RuntimeError = Runtime,
    SetupRequired = Setup
}
