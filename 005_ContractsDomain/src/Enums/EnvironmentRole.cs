namespace Contracts.Domain.Enums;

/// <summary>
/// Dev is another name for Development, and Project.GetEnvironmentName maps each role to its
/// environment name.
/// </summary>
public enum EnvironmentRole
{
    Development,
    Preview,
    Prod,
    Dev = Development
}
