namespace Contracts.Dto.BuildAndRun;

public class StartAppRunRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public Guid? ProjectId { get; set; }
    public Guid? TaskId { get; set; }
    /// <summary>
    /// A UUID chosen by the client for a fresh start, so it can cancel or reattach to that run by id.
    /// </summary>
    public string? ClientRunId { get; set; }
    /// <summary>
    /// Set when reattaching to a run that is already on.
    /// </summary>
    public string? ExpectedRunId { get; set; }
    public bool ContinueAfterDevCertificateWarning { get; set; }
}
