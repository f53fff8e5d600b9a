/*
 * Declares an empty class with no members; it holds no data.
 */
namespace Contracts.Dto.CoreContext;

public class UserTypeDto
{
}
