/*
 * Sends a project id with the Vite config content for the migration.
 */
namespace Contracts.Dto;

public class MigrateViteConfigAndPackageJsonRequestDto
{
    public Guid ProjectId { get; set; }
    public string ViteConfigContent { get; set; } = string.Empty;
}
