/*
 * Carries a project id and its new overview text, which may be null.
 */
namespace Contracts.Dto
{
    public class UpdateOverviewRequestDto
    {
        public Guid ProjectId { get; set; }
        public string? Overview { get; set; }
    }
}
