/*
 * Package manager operations: searching for a package or adding one.
 */
namespace Contracts.Domain.Enums;

public enum PackageManagerOperation
{
    Search,
    Add
}
