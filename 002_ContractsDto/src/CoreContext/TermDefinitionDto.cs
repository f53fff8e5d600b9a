/*
 * Declares an empty class, so an instance carries no data of its own.
 */
namespace Contracts.Dto.CoreContext;

public class TermDefinitionDto
{
}
