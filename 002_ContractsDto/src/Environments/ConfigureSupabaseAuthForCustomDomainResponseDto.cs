namespace Contracts.Dto.Environments;

/// <summary>
/// Message is null on success; otherwise it is the reason or the warning to show.
/// </summary>
public class ConfigureSupabaseAuthForCustomDomainResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}
