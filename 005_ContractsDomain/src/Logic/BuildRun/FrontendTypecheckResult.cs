/*
 * Result of a front-end TypeScript check; Diagnostics starts empty rather than null, and the raw
 * console output sits beside it.
 */
namespace Contracts.Domain.Logic.BuildRun;

public class FrontendTypecheckResult
{
    public bool Success { get; set; }
    public IReadOnlyList<TypeScriptDiagnostic> Diagnostics { get; set; } = [];
    public string? Stdout { get; set; }
    public string? Stderr { get; set; }
}
