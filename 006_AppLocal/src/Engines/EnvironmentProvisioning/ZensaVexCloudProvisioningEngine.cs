/*
 * Carries out the steps of an environment hosted on ZensaVex Cloud by calling the cloud's
 * ZensaVexCloudManager through CloudServiceAccessor. There is a preflight that reads the project's
 * provisioning info and the project, a provision call and a destroy call. Provision and
 * deprovision are async streams: each adds one named step to a progress object and yields it
 * before the long-running cloud call, then yields it again with the outcome. Finalize yields
 * nothing. Failure text comes from a localizer created at the start of each call, unless the cloud
 * returns its own message.
 */
using App.Local.Accessors;
using App.Local.Models.EnvironmentProvisioning;
using App.Local.Utilities.I18n;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Engines.EnvironmentProvisioning;

/// <summary>
/// An environment hosted on ZensaVex Cloud. The cloud's ZensaVexCloudManager creates and removes
/// the machine and writes its fields onto the environment itself, so this engine never saves the
/// environment's hosting fields.
/// </summary>
public class ZensaVexCloudProvisioningEngine : IEnvironmentProvisioningEngine
{
    /// <summary>
    /// Used for every cloud call, including the preflight reads made through
    /// ProvisioningCloudCalls.
    /// </summary>
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly LocalizerFactory _localizerFactory;

    public ZensaVexCloudProvisioningEngine(CloudServiceAccessor cloudServiceAccessor, LocalizerFactory localizerFactory)
    {
        _cloudServiceAccessor = cloudServiceAccessor;
        _localizerFactory = localizerFactory;
    }

    /// <summary>
    /// Hosting needs no credential on this computer; only the project and its provisioning info
    /// must be readable.
    /// </summary>
    public async Task<EnvironmentPreflightResultDto?> PreflightAsync(NonProductionEnvironmentRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        // Provisioning info is checked before the project, so when both are missing the message
        // reported is the provisioning-info one.
        var provisioningInfo = await ProvisioningCloudCalls.GetProvisioningInfoAsync(_cloudServiceAccessor, request.ProjectId);
        if (provisioningInfo == null)
            return new EnvironmentPreflightResultDto { Message = t.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound) };

        var project = await ProvisioningCloudCalls.GetProjectAsync(_cloudServiceAccessor, request.ProjectId);
        if (project == null)
            return new EnvironmentPreflightResultDto { Message = t.T(LocalStringKey.Common_ProjectNotFound) };

        // Only a successful result carries the provisioning info and the project on to later
        // steps.
        return new EnvironmentPreflightResultDto { Success = true, ProvisioningInfo = provisioningInfo, Project = project };
    }

    /// <summary>
    /// Reports a single step. On failure it yields WithError and stops; on success it marks the
    /// step completed and yields WithSuccess.
    /// </summary>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> ProvisionAsync(EnvironmentProvisioningContext context)
    {
        var t = await _localizerFactory.CreateAsync();
        var progress = new EnvironmentOperationProgressDto { EnvironmentName = context.Environment.Name };
        var step = new EnvironmentOperationStepDto { StepName = t.T(LocalStringKey.Project_StepProvisioningZensaVexCloudEnvironment) };
        progress.Steps.Add(step);
        // Yielded before the cloud call so the caller can show the step as running while the
        // long-running call is under way.
        yield return progress.WithProgress();

        ProvisionZensaVexCloudEnvironmentResponseDto? response = null;
        // A non-null value from TryAsync is taken as the error message, and the response is
        // captured by the assignment inside the lambda. A missing or unparsable
        // ProvisioningOperationId is sent as null rather than failing the call.
        var error = await ProvisioningCloudCalls.TryAsync(async () =>
            response = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProvisionZensaVexCloudEnvironmentResponseDto>(
                "ZensaVexCloudManager",
                "ProvisionZensaVexCloudEnvironmentAsync",
                new ProvisionZensaVexCloudEnvironmentRequestDto
                {
                    ProvisioningOperationId = Guid.TryParse(context.Project.ProvisioningOperationId, out var operationId) ? operationId : null,
                    ProjectId = context.Project.Id,
                    EnvironmentName = context.Environment.Name,
                    Tier = context.Request.ZensaVexCloudTier
                },
                longRunning: true));
        // Even without a call error, a null response or Success false counts as a failure. The
        // cloud's message is used when present, otherwise the localized creation-failure text; for
        // example, Success false with a null Message gives Project_FailedToCreateEnvironment.
        error ??= response == null || !response.Success
            ? response?.Message ?? t.T(LocalStringKey.Project_FailedToCreateEnvironment)
            : null;
        if (error != null)
        {
            step.ErrorMessage = error;
            yield return progress.WithError(error);
            yield break;
        }

        // The response is non-null here, because the error check above would have ended the stream
        // otherwise. A blank FrontendDomain leaves the environment's existing domain name
        // unchanged.
        if (!string.IsNullOrWhiteSpace(response!.FrontendDomain))
            context.Environment.ZensaVexCloudDomainName = response.FrontendDomain;
        step.IsCompleted = true;
        yield return progress.WithSuccess();
    }

    /// <summary>
    /// The cloud finishes the machine's setup itself; there is nothing left to do here.
    /// </summary>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> FinalizeAsync(EnvironmentProvisioningContext context)
    {
        // Yields no progress at all, so callers receive an empty stream.
        await Task.CompletedTask;
        yield break;
    }

    public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeprovisionAsync(EnvironmentProvisioningContext context)
    {
        var t = await _localizerFactory.CreateAsync();
        var progress = new EnvironmentOperationProgressDto { EnvironmentName = context.Environment.Name };
        var step = new EnvironmentOperationStepDto { StepName = t.T(LocalStringKey.Project_StepDestroyingZensaVexCloudResources) };
        progress.Steps.Add(step);
        yield return progress.WithProgress();

        OperationResultDto? result = null;
        var error = await ProvisioningCloudCalls.TryAsync(async () =>
            result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "ZensaVexCloudManager",
                "DestroyZensaVexCloudEnvironmentAsync",
                new DestroyZensaVexCloudEnvironmentRequestDto { ProjectId = context.Project.Id, EnvironmentName = context.Environment.Name },
                longRunning: true));
        // Same failure rule as provisioning, with the deletion-error text as the fallback.
        error ??= result == null || !result.Success
            ? result?.Message ?? t.T(LocalStringKey.Project_EnvironmentDeletionEncounteredError)
            : null;

        // Unlike provisioning, a failure is recorded only on the step, and the stream still ends
        // with WithProgress rather than WithError.
        if (error == null)
            step.IsCompleted = true;
        else
            step.ErrorMessage = error;
        yield return progress.WithProgress();
    }
}
