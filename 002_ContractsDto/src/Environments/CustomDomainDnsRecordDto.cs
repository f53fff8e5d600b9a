/*
 * Declares an empty class with no members; it holds no data.
 */
namespace Contracts.Dto.Environments;

public class CustomDomainDnsRecordDto
{
}
