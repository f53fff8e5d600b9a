namespace Contracts.Domain.Enums;

/// <summary>
/// Severity of a build diagnostic; Error is zero, so an unset severity reads as Error.
/// </summary>
public enum ErrorSeverity
{
    Error,
    Warning
}
