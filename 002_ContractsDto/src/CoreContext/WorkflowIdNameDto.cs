/*
 * Declares an empty class with no properties, so it carries no data.
 */
namespace Contracts.Dto.CoreContext;

public class WorkflowIdNameDto
{
}
