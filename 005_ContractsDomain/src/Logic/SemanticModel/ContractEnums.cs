/*
 * Contract types and primitive types; each enum's first member is its default.
 */
namespace Contracts.Domain.Logic.SemanticModel;

public enum ContractType
{
    Database,
    Logic,
    Dto,
    Enum
}

public enum PrimitiveType
{
    None,
    String,
    Int,
    Bool,
    Double,
    DateTime,
    Guid
}
