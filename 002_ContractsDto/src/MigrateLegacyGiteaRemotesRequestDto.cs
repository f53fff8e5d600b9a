namespace Contracts.Dto;

/// <summary>
/// Carries no fields: the migration covers every repository under the local projects root.
/// </summary>
public class MigrateLegacyGiteaRemotesRequestDto
{
}
