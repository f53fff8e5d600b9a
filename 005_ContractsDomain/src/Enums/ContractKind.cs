/*
 * Its single member Dto is zero, the same as the default value.
 */
namespace Contracts.Domain.Enums;

public enum ContractKind
{
    Dto
}
