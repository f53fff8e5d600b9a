namespace Contracts.Domain.Enums;

/// <summary>
/// Which side of the SCS stack a <see cref="Problem"/> originated from. Drives
/// whether the dev server is restarted after the user's ack.
/// </summary>
public enum ProblemTarget
{
    /// <summary>C# compiler / ASP.NET Core server errors.</summary>
    Backend,

    /// <summary>Vite / React build errors observed by the captive browser.</summary>
    Frontend
}
