/*
 * Describes a git failure: its kind, a message and optional diagnostic details.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class GitFailureInfoDto
{
    public GitFailureKind Kind { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? DiagnosticDetails { get; set; }
}
