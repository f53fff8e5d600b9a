/*
 * Sends each invocation log record to the cloud InsightsManager as an internal RPC. The same logic
 * is reachable as an internal-only manager method and through the IInsightsLogger interface. The
 * localizer is built before the call, so a failed forward can still return a localized "skipped"
 * message.
 */
using Contracts.Dto;
using App.Local.Accessors;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;

namespace App.Local.Managers;

/// <summary>
/// Forwards Local invocation journaling up to the Cloud InsightsManager.
/// Satisfies App.ServiceInvoker.Interfaces.IInsightsLogger. A forwarding
/// failure is reported as skipped rather than thrown.
/// </summary>
public class LocalInsightsManager : IManagerService, IInsightsLogger
{
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly LocalizerFactory _localizerFactory;

    public LocalInsightsManager(CloudServiceAccessor cloudServiceAccessor, LocalizerFactory localizerFactory)
    {
        _cloudServiceAccessor = cloudServiceAccessor;
        _localizerFactory = localizerFactory;
    }

    [InternalOnly]
    public async Task<OperationResultDto> LogInvocation(LogInvocationRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();

        try
        {
            return await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("InsightsManager", "LogInvocation", request, isInternalRpc: true);
        }
        catch
        {
            // Success stays true here, so a failed forward is not reported to the caller as an
            // error.
            return new OperationResultDto { Success = true, Message = t.T(LocalStringKey.Common_SkippedForwardingToCloud)! };
        }
    }

    /// <summary>
    /// This form drops the returned result and awaits the public method, whose catch already
    /// absorbs forwarding errors.
    /// </summary>
    async Task IInsightsLogger.LogInvocation(LogInvocationRequestDto request) =>
        await LogInvocation(request);
}
