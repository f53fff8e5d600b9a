/*
 * Asks to create a repository under an owner, with a name, a description and the requesting user's
 * id.
 */
namespace Contracts.Dto;

public class CreateRepoRequestDto
{
    public string Owner { get; set; } = string.Empty;
    public string RepoName { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public string Description { get; set; } = string.Empty;
}
