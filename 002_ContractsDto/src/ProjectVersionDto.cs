namespace Contracts.Dto;

/// <summary>
/// The number of the last migration applied to the project.
/// </summary>
public class ProjectVersionDto
{
    public Guid ProjectId { get; set; }
    public int Version { get; set; }
}
