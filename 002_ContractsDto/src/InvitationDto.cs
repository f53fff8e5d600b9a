/*
 * Declares an empty class, so an instance carries no data of its own.
 */
namespace Contracts.Dto;

public class InvitationDto
{
}
