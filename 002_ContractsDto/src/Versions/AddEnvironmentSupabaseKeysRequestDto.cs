using Contracts.Domain.Logic;

namespace Contracts.Dto.Versions;

/// <summary>
/// Both keys are marked sensitive and nullable, so either may be absent from the request.
/// </summary>
public class AddEnvironmentSupabaseKeysRequestDto
{
    public Guid ProjectId { get; set; }

    /// <summary>The environment being completed; empty when the version has exactly one environment.</summary>
    public string EnvironmentName { get; set; } = string.Empty;

    [SensitiveData]
    public string? SupabasePublishableKey { get; set; }

    [SensitiveData]
    public string? SupabaseSecretKey { get; set; }
}
