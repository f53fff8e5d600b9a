namespace Contracts.Dto;

/// <summary>
/// The project's environments as the environments view shows them; the Designer reads the project name from it.
/// </summary>
public class ProjectEnvironmentsViewDto
{
    public string ProjectName { get; set; } = string.Empty;
}
