/*
 * Declares an empty class; instances hold no fields or properties.
 */
namespace Contracts.Dto.Design;

public class LaterItemDto
{
}
