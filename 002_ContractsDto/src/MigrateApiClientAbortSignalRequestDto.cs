/*
 * Sends a project id with the API client content for the abort-signal migration.
 */
namespace Contracts.Dto;

public class MigrateApiClientAbortSignalRequestDto
{
    public Guid ProjectId { get; set; }
    public string ApiClientContent { get; set; } = string.Empty;
}
