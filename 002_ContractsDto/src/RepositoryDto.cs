/*
 * Names a repository; the name defaults to an empty string rather than null.
 */
namespace Contracts.Dto;

public class RepositoryDto
{
    public string Name { get; set; } = string.Empty;
}
