/*
 * Outcome of a backend build: the parsed diagnostics, which start as an empty list, plus raw
 * stdout and stderr.
 */
namespace Contracts.Domain.Logic.BuildRun;

public class BackendBuildResult
{
    public bool Success { get; set; }
    public List<BackendBuildDiagnostic> Diagnostics { get; set; } = [];
    public string? Stdout { get; set; }
    public string? Stderr { get; set; }
}
