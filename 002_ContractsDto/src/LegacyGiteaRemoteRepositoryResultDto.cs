/*
 * Groups the per-remote migration results under one repository name.
 */
namespace Contracts.Dto;

public class LegacyGiteaRemoteRepositoryResultDto
{
    public string RepositoryName { get; set; } = string.Empty;
    public List<LegacyGiteaRemoteResultDto> Remotes { get; set; } = new();
}
