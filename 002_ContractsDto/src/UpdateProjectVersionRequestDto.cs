/*
 * Carries a project id and the version number to set.
 */
namespace Contracts.Dto
{
    public class UpdateProjectVersionRequestDto
    {
        public Guid ProjectId { get; set; }
        public int NewVersion { get; set; }
    }
}
