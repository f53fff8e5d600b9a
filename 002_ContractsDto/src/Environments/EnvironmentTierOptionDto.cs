/*
 * Declares an empty class; an instance has no properties to carry.
 */
namespace Contracts.Dto.Environments;

public class EnvironmentTierOptionDto
{
}
