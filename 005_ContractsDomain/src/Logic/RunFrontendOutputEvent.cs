/*
 * Defines the events a frontend run emits, from missing tooling and dependency installs through
 * build errors, startup, logs, hot reload and termination. All derive from RunFrontendOutputEvent,
 * so a consumer can take one stream and branch on the concrete type. Build errors can arrive
 * singly or grouped in a batch, and TypeScript diagnostics travel in their own event with a
 * separate diagnostic type.
 */
namespace Contracts.Domain.Logic;

public abstract class RunFrontendOutputEvent
{
    /// <summary>
    /// Set to the UTC time the event object is constructed, unless a caller overwrites it.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public class FrontendToolsNotInstalledEvent : RunFrontendOutputEvent
{
    public string? Details { get; set; }

    public FrontendToolsNotInstalledEvent(string details)
    {
        Details = details;
    }
}

public class FrontendDependenciesInstallingEvent : RunFrontendOutputEvent
{
    public string? Reason { get; set; }

    public FrontendDependenciesInstallingEvent(string reason)
    {
        Reason = reason;
    }
}

public class FrontendDependenciesInstallFailedEvent : RunFrontendOutputEvent
{
    public string? ErrorText { get; set; }

    public FrontendDependenciesInstallFailedEvent(string errorText)
    {
        ErrorText = errorText;
    }
}

public class FrontendBuildErrorEvent : RunFrontendOutputEvent
{
    public string? Message { get; set; }
    public string? FilePath { get; set; }
    public int? LineNumber { get; set; }
    public int? ColumnNumber { get; set; }
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Only the message is required; file, line, column and code stay null when the caller omits
    /// them.
    /// </summary>
    public FrontendBuildErrorEvent(string message, string? filePath = null, int? lineNumber = null, int? columnNumber = null, string? errorCode = null)
    {
        Message = message;
        FilePath = filePath;
        LineNumber = lineNumber;
        ColumnNumber = columnNumber;
        ErrorCode = errorCode;
    }
}

public sealed class FrontendBuildErrorBatchEvent : RunFrontendOutputEvent
{
    public IReadOnlyList<FrontendBuildErrorEvent> Errors { get; }

    /// <summary>
    /// Stores the list exactly as passed, so the event holds the caller's instance.
    /// </summary>
    public FrontendBuildErrorBatchEvent(IReadOnlyList<FrontendBuildErrorEvent> errors)
    {
        Errors = errors;
    }
}

public class FrontendStartedEvent : RunFrontendOutputEvent
{
    public string? Url { get; set; }

    public FrontendStartedEvent(string? url = null)
    {
        Url = url;
    }
}

public sealed class FrontendProcessStartedEvent : RunFrontendOutputEvent
{
    public int ProcessId { get; set; }
    public FrontendProcessStartedEvent(int processId) { ProcessId = processId; }
}

public class FrontendRunningLogEvent : RunFrontendOutputEvent
{
    public string? Message { get; set; }

    public FrontendRunningLogEvent(string message)
    {
        Message = message;
    }
}

/// <summary>
/// Unlike most siblings, Message is read-only after construction.
/// </summary>
public class FrontendHotReloadingEvent : RunFrontendOutputEvent
{
    public string Message { get; }
    public FrontendHotReloadingEvent(string message) => Message = message;
    /// <summary>
    /// Prefixes the type name, so the message "x" prints as "FrontendHotReloadingEvent: x".
    /// </summary>
    public override string ToString() => $"FrontendHotReloadingEvent: {Message}";
}

public class FrontendTerminatedEvent : RunFrontendOutputEvent
{
    public int ExitCode { get; set; }
    public string? Reason { get; set; }

    /// <summary>
    /// ExitCode is stored as given; Reason stays null when omitted.
    /// </summary>
    public FrontendTerminatedEvent(int exitCode, string? reason = null)
    {
        ExitCode = exitCode;
        Reason = reason;
    }
}

// Dedicated event to signal that a frontend build error has been resolved.
public sealed class FrontendBuildClearedEvent : RunFrontendOutputEvent
{
    /// <summary>
    /// Message is "Build fixed" when no argument is passed.
    /// </summary>
    public FrontendBuildClearedEvent(string message = "Build fixed")
    {
        Message = message;
    }

    public string Message { get; }
}

/// <summary>
/// Diagnostics use their own type, which adds Category and names its code field Code rather than
/// ErrorCode.
/// </summary>
public sealed class FrontendTypeScriptDiagnosticsEvent : RunFrontendOutputEvent
{
    public IReadOnlyList<TypeScriptDiagnostic> Diagnostics { get; }

    public FrontendTypeScriptDiagnosticsEvent(IReadOnlyList<TypeScriptDiagnostic> diagnostics)
    {
        Diagnostics = diagnostics;
    }
}

public sealed class TypeScriptDiagnostic
{
    /// <summary>
    /// Message is never null by default (empty string); every other field is optional.
    /// </summary>
    public string Message { get; set; } = string.Empty;
    public string? FilePath { get; set; }
    public int? LineNumber { get; set; }
    public int? ColumnNumber { get; set; }
    public string? Code { get; set; }
    public string? Category { get; set; }
}
