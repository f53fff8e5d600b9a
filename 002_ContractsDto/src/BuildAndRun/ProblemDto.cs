/*
 * Describes one problem by kind and target, with an optional code, a message and an optional
 * source position.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.BuildAndRun;

public class ProblemDto
{
    public ProblemKind Kind { get; set; }
    public ProblemTarget Target { get; set; }
    public string? Code { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? File { get; set; }
    /// <summary>
    /// Line and Column are nullable, so a problem can have no position.
    /// </summary>
    public int? Line { get; set; }
    public int? Column { get; set; }
}
