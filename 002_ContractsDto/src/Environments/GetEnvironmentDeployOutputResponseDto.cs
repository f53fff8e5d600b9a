/*
 * Local deploy artifact paths and the primary artifact's file name; any of them may be null.
 */
namespace Contracts.Dto.Environments;

public class GetEnvironmentDeployOutputResponseDto
{
    public string? LocalArtifactOutputPath { get; set; }
    public string? LocalPrimaryArtifactPath { get; set; }
    public string? PrimaryArtifactFileName { get; set; }
}
