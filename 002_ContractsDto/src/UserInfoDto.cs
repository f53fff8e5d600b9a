/*
 * Name, email, id and an optional GiteaUserName for one user.
 */
namespace Contracts.Dto;

public class UserInfoDto
{
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public Guid Id { get; set; }
    public string? GiteaUserName { get; set; }

}
