/*
 * Asks for the config of one environment, by project id and environment name.
 */
namespace Contracts.Dto.Environments;

public class GetEnvironmentConfigRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
