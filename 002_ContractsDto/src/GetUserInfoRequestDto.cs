namespace Contracts.Dto;

/// <summary>
/// Carries no fields: the user is the one the call is made for.
/// </summary>
public class GetUserInfoRequestDto
{
}
