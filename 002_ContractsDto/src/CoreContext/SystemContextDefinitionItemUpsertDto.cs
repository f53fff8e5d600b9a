/*
 * Declares an empty class; instances hold no fields or properties.
 */
namespace Contracts.Dto.CoreContext;

public class SystemContextDefinitionItemUpsertDto
{
}
