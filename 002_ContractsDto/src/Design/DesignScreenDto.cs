/*
 * Declares an empty class with no properties, so it carries no data.
 */
namespace Contracts.Dto.Design;

public class DesignScreenDto
{
}
