/*
 * Request body naming a project and, for each listed environment by name, whether that environment
 * should take the test role.
 */
namespace Contracts.Dto
{
    public class SwitchedEnvironmentRoleDto
    {
        public string Name { get; set; } = string.Empty;
        public bool IsTest { get; set; }
    }

    public class SetSwitchedEnvironmentRolesRequestDto
    {
        public Guid ProjectId { get; set; }
        public List<SwitchedEnvironmentRoleDto> Environments { get; set; } = new List<SwitchedEnvironmentRoleDto>();
    }
}
