/*
 * Declares an empty class; an instance has no properties to carry.
 */
namespace Contracts.Dto.CoreContext;

public class WorkflowDto
{
}
