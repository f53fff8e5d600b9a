/*
 * User fields for the wire. The second constructor copies them from the database User. The empty
 * constructor leaves empty strings, though every text field may hold null.
 */
using Contracts.Domain.Database;

namespace Contracts.Dto;
public class UserDto
{
    public Guid Id { get; set; }
    public string? Email { get; set; } = string.Empty;
    public string? Name { get; set; } = string.Empty;
    public string? MicrosoftId { get; set; } = string.Empty;
    public string? GiteaUsername { get; set; } = string.Empty;

    public UserDto()
    {
    }

    public UserDto(User user)
    {
        this.Email = user.Email;
        this.Name = user.Name;
        this.Id = user.Id;
        this.MicrosoftId = user.MicrosoftId;
        this.GiteaUsername = user.GiteaUsername;
    }
}
