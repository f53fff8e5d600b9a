/*
 * Defines the backend counterpart of the frontend run events: tooling and certificate problems,
 * port choice, build errors and warnings, logs, startup, process start, restore failure,
 * termination, restart and cleared builds. Everything derives from RunProjectOutputEvent, which
 * stamps the UTC construction time. Errors and warnings share BuildDiagnosticEvent, so one handler
 * can read message, file, line, column and code for both.
 */
namespace Contracts.Domain.Logic;

public abstract class RunProjectOutputEvent
{
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public class ToolsNotInstalledEvent : RunProjectOutputEvent
{
    public string? Details { get; set; }
    
    public ToolsNotInstalledEvent(string details)
    {
        Details = details;
    }
}

public class UserDeniedCertificateEvent : RunProjectOutputEvent
{
    public string? Details { get; set; }
    
    public UserDeniedCertificateEvent(string details)
    {
        Details = details;
    }
}

public class PortSelectedEvent : RunProjectOutputEvent
{
    public int Port { get; set; }

    public PortSelectedEvent(int port)
    {
        Port = port;
    }
}

/// <summary>
/// Abstract with a protected constructor, so a diagnostic is built only as an error or a warning;
/// location and code are set afterwards through the setters, not the constructor.
/// </summary>
public abstract class BuildDiagnosticEvent : RunProjectOutputEvent
{
    public string? Message { get; set; }
    public string? FilePath { get; set; }
    public int? LineNumber { get; set; }
    public int? ColumnNumber { get; set; }
    public string? ErrorCode { get; set; }

    protected BuildDiagnosticEvent(string message)
    {
        Message = message;
    }
}

public class BuildErrorEvent : BuildDiagnosticEvent
{
    public BuildErrorEvent(string message) : base(message) { }
}

public class BuildWarningEvent : BuildDiagnosticEvent
{
    public BuildWarningEvent(string message) : base(message) { }
}

public class RunningLogEvent : RunProjectOutputEvent
{
    public string? Message { get; set; }

    public RunningLogEvent(string message)
    {
        Message = message;
    }
}

public class ApplicationStartedEvent : RunProjectOutputEvent
{
    public string? ListeningUrl { get; set; }

    /// <summary>
    /// ListeningUrl stays null when no address is passed.
    /// </summary>
    public ApplicationStartedEvent(string? listeningUrl = null)
    {
        ListeningUrl = listeningUrl;
    }
}

/// <summary>Emitted when the isolated backend survives compile + pre-run hooks and process.Start() returns.</summary>
public sealed class BackendProcessStartedEvent : RunProjectOutputEvent
{
    public int ProcessId { get; set; }
    public BackendProcessStartedEvent(int processId) { ProcessId = processId; }
}

public class DotnetRestoreFailedEvent : RunProjectOutputEvent
{
    public string? ErrorText { get; set; }
    
    public DotnetRestoreFailedEvent(string errorText)
    {
        ErrorText = errorText;
    }
}

public class ApplicationTerminatedEvent : RunProjectOutputEvent
{
    public int ExitCode { get; set; }
    public string? Reason { get; set; }

    /// <summary>
    /// ExitCode is stored as given; Reason is optional.
    /// </summary>
    public ApplicationTerminatedEvent(int exitCode, string? reason = null)
    {
        ExitCode = exitCode;
        Reason = reason;
    }
}

public class ProcessRestartedEvent : RunProjectOutputEvent
{
    public string? Reason { get; set; }

    /// <summary>
    /// Reason stays null when no cause is passed.
    /// </summary>
    public ProcessRestartedEvent(string? reason = null)
    {
        Reason = reason;
    }
}

// Dedicated event to signal that build errors have been cleared/resolved.
public class BackendBuildClearedEvent : RunProjectOutputEvent
{
    public string Message { get; }
    /// <summary>
    /// Message is "Build fixed" by default, the same text FrontendBuildClearedEvent uses.
    /// </summary>
    public BackendBuildClearedEvent(string message = "Build fixed") => Message = message;
}
