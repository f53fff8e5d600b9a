/*
 * A user record: its id, an optional name and email, and linked Microsoft and Gitea identities.
 */
namespace Contracts.Domain.Database;

public class User
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? MicrosoftId { get; set; }
    public string? GiteaUsername { get; set; }
}
