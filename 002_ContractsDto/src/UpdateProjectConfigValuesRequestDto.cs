/*
 * Carries a project id and the config values to store for it.
 */
namespace Contracts.Dto
{
    public class UpdateProjectConfigValuesRequestDto
    {
        public Guid ProjectId { get; set; }
        public List<ConfigValueDto> ConfigValues { get; set; } = new List<ConfigValueDto>();
    }
}
