/*
 * Sends a project id with the README content for the migration.
 */
namespace Contracts.Dto;

public class MigrateProjectReadmeRequestDto
{
    public Guid ProjectId { get; set; }
    public string ReadmeContent { get; set; } = string.Empty;
}
