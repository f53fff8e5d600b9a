using Contracts.Domain.Logic;

namespace Contracts.Dto;

/// <summary>
/// Asks the cloud to keep a value as a secret of the project; only its id comes back.
/// </summary>
public class StoreProjectSecretRequestDto
{
    public Guid ProjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    [SensitiveData]
    public string SecretValue { get; set; } = string.Empty;
}
