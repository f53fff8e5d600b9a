/*
 * Asks to set a new git password for the user with the given id.
 */
namespace Contracts.Dto;

public class ResetGitPasswordRequestDto
{
    public Guid UserId { get; set; }
    public string NewPassword { get; set; } = string.Empty;
}
