/*
 * Package ecosystems; NuGet is an alias with the same value as Nuget.
 */
namespace Contracts.Domain.Enums;

public enum PackageEcosystem
{
    Npm,
    Nuget,
    NuGet = Nuget
}
