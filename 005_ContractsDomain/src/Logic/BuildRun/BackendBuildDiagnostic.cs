using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.BuildRun;

/// <summary>
/// One MSBuild error or warning line, e.g. <c>Foo.cs(12,5): error CS1002: ; expected</c>.
/// </summary>
public class BackendBuildDiagnostic
{
    public string? FilePath { get; set; }
    public int Line { get; set; }
    public int Column { get; set; }
    public string? ErrorCode { get; set; }
    public ErrorSeverity Severity { get; set; }
    public string Message { get; set; } = string.Empty;
}
