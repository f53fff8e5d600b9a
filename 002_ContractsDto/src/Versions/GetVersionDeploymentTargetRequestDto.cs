namespace Contracts.Dto.Versions;

/// <summary>Identifies a finished version whose live environment actually carries its built code.</summary>
public class GetVersionDeploymentTargetRequestDto
{
    /// <summary>
    /// Both ids are needed to resolve the rollback target.
    /// </summary>
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
}
