using System.Collections.Generic;

namespace Contracts.Dto.Environments;

/// <summary>
/// Represents progress on environment operations (deployment or destruction).
/// </summary>
public class EnvironmentOperationProgressDto
{
    public string EnvironmentName { get; set; } = string.Empty;
    public List<EnvironmentOperationStepDto> Steps { get; set; } = new();
    public bool SupabaseTokenExpired { get; set; }
    public bool SupabaseOrganizationAccessRequired { get; set; }
    public bool SupabaseOperationForbidden { get; set; }
    public bool AzureReauthRequired { get; set; }
    /// <summary>
    /// Completed and Success are separate: Success is only meaningful once Completed is true.
    /// </summary>
    public bool Completed { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Represents progress for a single operation.
/// </summary>
public class EnvironmentOperationStepDto
{
    public string StepName { get; set; } = string.Empty;
    public bool IsCompleted { get; set; }
    public string? ErrorMessage { get; set; }
}
