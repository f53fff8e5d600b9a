/*
 * Carries a project id and the new deploy YAML text.
 */
namespace Contracts.Dto
{
    public class UpdateDeployYmlRequestDto
    {
        public Guid ProjectId { get; set; }
        public string DeployYmlContent { get; set; } = string.Empty;
    }
}
