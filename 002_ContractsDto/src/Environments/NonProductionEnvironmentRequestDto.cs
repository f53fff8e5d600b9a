namespace Contracts.Dto.Environments;

/// <summary>
/// An environment request as the provisioning pipeline takes it: settings can be copied from
/// another environment, and the given values are applied last.
/// </summary>
public class NonProductionEnvironmentRequestDto : CreateEnvironmentRequestDto
{
    public string? CopySettingsFromEnvironmentName { get; set; }
    public List<ConfigValueDto>? ConfigValues { get; set; }
}
