namespace Contracts.Dto.Environments;

/// <summary>
/// CanDelete is true only when Blockers is empty.
/// </summary>
public class DeleteEnvironmentPreflightResultDto
{
    public bool CanDelete { get; set; }
    public string? Message { get; set; }
    public List<DeleteEnvironmentBlockerDto> Blockers { get; set; } = new();
    public bool SupabaseRequired { get; set; }
    public bool AzureRequired { get; set; }
}
