/*
 * Describes a local git failure by kind, with guidance for the user and optional diagnostics.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.LocalGit;

public class LocalGitFailureDto
{
    public LocalGitFailureKind FailureKind { get; set; }
    public string UserGuidance { get; set; } = string.Empty;
    public string? DiagnosticDetails { get; set; }
}
