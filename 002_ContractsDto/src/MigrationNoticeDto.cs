/*
 * Identifies a migration notice by a string key and an integer version.
 */
namespace Contracts.Dto;

public class MigrationNoticeDto
{
    public string Key { get; set; } = string.Empty;
    public int Version { get; set; }
}
