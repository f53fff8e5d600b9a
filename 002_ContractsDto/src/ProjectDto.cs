namespace Contracts.Dto;

public class ProjectDto
{
}
