/*
 * Declares an empty class; an instance holds no data of its own.
 */
namespace Contracts.Dto.CoreContext;

public class DesignBriefDto
{
}
