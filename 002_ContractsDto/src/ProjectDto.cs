/*
 * Gives a minimal project reference: its Guid id and its name.
 */
namespace Contracts.Dto;

public class ProjectDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
