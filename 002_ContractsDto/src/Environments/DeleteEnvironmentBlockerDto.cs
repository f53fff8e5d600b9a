using Contracts.Domain.Enums;

namespace Contracts.Dto.Environments;

/// <summary>
/// Message is localized; Detail carries the unformatted reason where one exists.
/// </summary>
public class DeleteEnvironmentBlockerDto
{
    public EnvironmentCredentialProvider Provider { get; set; }
    public DeleteEnvironmentBlockerReason Reason { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Detail { get; set; }
}
