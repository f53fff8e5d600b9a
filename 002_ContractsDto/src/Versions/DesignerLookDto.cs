/*
 * Has no members, so an instance carries no data and serializes to an empty JSON object.
 */
namespace Contracts.Dto.Versions;

public class DesignerLookDto
{
}
