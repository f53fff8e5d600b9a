/*
 * Wraps a user id given as a string, not a Guid.
 */
namespace Contracts.Dto;
public class UserIdDto
{
    public string UserId { get; set; } = string.Empty;
}
