namespace Contracts.Dto;

/// <summary>
/// Status is the name of the migration status: Changed, Unchanged, Skipped or Failed.
/// </summary>
public class LegacyGiteaRemoteResultDto
{
    public string RemoteName { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Message { get; set; }
}
