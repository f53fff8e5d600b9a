/*
 * Tracks a deployment or destruction run as a list of steps, provider flags, counters and a
 * completion state, and produces copies of itself. Clone copies every property and rebuilds each
 * step as a new object, so later edits to the source's steps do not reach a copy. The
 * Clone-prefixed helpers mark only the copy finished, while WithError and WithSuccess change this
 * instance first and then return a copy.
 */
using System.Collections.Generic;

namespace Contracts.Dto.Environments;

/// <summary>
/// Represents progress on environment operations (deployment or destruction).
/// </summary>
public class EnvironmentOperationProgressDto
{
    public string EnvironmentName { get; set; } = string.Empty;
    public List<EnvironmentOperationStepDto> Steps { get; set; } = new();
    /// <summary>
    /// These provider flags pass through Clone unchanged; none of the helpers here sets or clears
    /// them.
    /// </summary>
    public bool SupabaseTokenExpired { get; set; }
    public bool SupabaseOrganizationAccessRequired { get; set; }
    public bool SupabaseOperationForbidden { get; set; }
    public bool AzureReauthRequired { get; set; }
    public bool Completed { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Message { get; set; }
    public bool RequiresRelogin { get; set; }
    /// <summary>
    /// StepIndex, StepCount and Progress are plain integers; nothing here keeps them in range or in
    /// line with Steps.
    /// </summary>
    public int StepIndex { get; set; }
    public int StepCount { get; set; }
    public int Progress { get; set; }

    /// <summary>
    /// IsCompleted is an alias for Completed that JSON serialization skips, so only Completed
    /// appears in the payload.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsCompleted { get => Completed; set => Completed = value; }

    /// <summary>
    /// Every property must be listed here; a new one left out would come back at its default in
    /// every copy.
    /// </summary>
    public EnvironmentOperationProgressDto Clone() => new()
    {
        EnvironmentName = EnvironmentName,
        Steps = Steps.Select(s => new EnvironmentOperationStepDto { StepName = s.StepName, IsCompleted = s.IsCompleted, ErrorMessage = s.ErrorMessage }).ToList(),
        SupabaseTokenExpired = SupabaseTokenExpired,
        SupabaseOrganizationAccessRequired = SupabaseOrganizationAccessRequired,
        SupabaseOperationForbidden = SupabaseOperationForbidden,
        AzureReauthRequired = AzureReauthRequired,
        Completed = Completed,
        Success = Success,
        ErrorMessage = ErrorMessage,
        Message = Message,
        RequiresRelogin = RequiresRelogin,
        StepIndex = StepIndex,
        StepCount = StepCount,
        Progress = Progress
    };

    /// <summary>
    /// Leaves this instance untouched; only the copy is marked completed and failed and given
    /// errorMessage, which may be null.
    /// </summary>
    public EnvironmentOperationProgressDto CloneWithFatalError(string? errorMessage)
    {
        EnvironmentOperationProgressDto copy = Clone();
        copy.ErrorMessage = errorMessage;
        copy.Completed = true;
        copy.Success = false;
        return copy;
    }

    /// <summary>
    /// Like CloneWithFatalError but marks the copy successful, keeping whatever ErrorMessage was
    /// copied.
    /// </summary>
    public EnvironmentOperationProgressDto CloneWithCompleted()
    {
        EnvironmentOperationProgressDto copy = Clone();
        copy.Completed = true;
        copy.Success = true;
        return copy;
    }

    /// <summary>
    /// Just a copy; no field is changed.
    /// </summary>
    public EnvironmentOperationProgressDto WithProgress() => Clone();

    /// <summary>
    /// Marks this instance completed and failed before cloning, so both the caller's object and the
    /// returned copy show the error.
    /// </summary>
    public EnvironmentOperationProgressDto WithError(string? errorMessage)
    {
        ErrorMessage = errorMessage;
        Completed = true;
        Success = false;
        return Clone();
    }

    /// <summary>
    /// Marks this instance completed and successful before cloning, so both objects show success;
    /// ErrorMessage is left as it was.
    /// </summary>
    public EnvironmentOperationProgressDto WithSuccess()
    {
        Completed = true;
        Success = true;
        return Clone();
    }
}

/// <summary>
/// Represents progress for a single operation.
/// </summary>
public class EnvironmentOperationStepDto
{
    /// <summary>
    /// Clone copies steps field by field, so a property added here must also be added there or
    /// copies lose it.
    /// </summary>
    public string StepName { get; set; } = string.Empty;
    public bool IsCompleted { get; set; }
    public string? ErrorMessage { get; set; }
}
