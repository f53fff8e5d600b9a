/*
 * Class read operations; Class and ClassMethods alias GetOverview and GetMethods.
 */
namespace Contracts.Domain.Enums;

public enum SemanticClassReadOperationType
{
    GetOverview,
    GetMethods,
    Class = GetOverview,
    ClassMethods = GetMethods
}
