namespace Contracts.Dto;

/// <summary>
/// The full new contents of the project's deploy workflow and global.json.
/// </summary>
public class MigrateDotnetSdkAlignmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string DeployYmlContent { get; set; } = string.Empty;
    public string GlobalJsonContent { get; set; } = string.Empty;
}
