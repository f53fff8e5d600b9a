using Contracts.Domain.Logic;

namespace Contracts.Dto.Versions;

/// <summary>
/// Unlike the add-keys request, the publishable key here carries no sensitive marker, and the
/// secret key is a non-null string that is empty when unset.
/// </summary>
public class CompleteDevelopmentEnvironmentSetupRequestDto
{
    public Guid ProjectId { get; set; }

    /// <summary>The environment being completed; empty when the version has exactly one environment.</summary>
    public string EnvironmentName { get; set; } = string.Empty;

    public string? SupabasePublishableKey { get; set; }

    [SensitiveData]
    public string SupabaseSecretKey { get; set; } = string.Empty;
}
