/*
 * Declares an empty class; an instance holds no data of its own.
 */
namespace Contracts.Dto.Design;

public class DesignRouteDto
{
}
