using App.ServiceInvoker.Interfaces;
using App.ServiceInvoker.ServiceSurface;
using ZensaVex.ServiceTransport.Identity;
using ZensaVex.ServiceTransport.Inbound;
using ZensaVex.ServiceTransport.Protocol;

namespace ServiceSurfaceExample;

// The host's IServiceAuthHandler: the caller is whoever ServiceTokenValidator accepts from the
// bearer token. No token: null (401). A bad token: 401. Keys not reachable: 503, so callers retry.
public sealed class ServiceTokenAuthHandler(ServiceTokenValidator validator, ILogger<ServiceTokenAuthHandler> logger)
    : IServiceAuthHandler
{
    public async Task<ServiceCaller?> AuthenticateCallerAsync(HttpContext context)
    {
        string? header = context.Request.Headers.Authorization;
        if (string.IsNullOrWhiteSpace(header)) return null;

        var result = await validator.ValidateAsync(header, context.RequestAborted);
        if (result.Succeeded) return result.Caller;

        logger.LogWarning("Service token rejected: {Reason}", result.FailureReason);
        throw result.Unavailable
            ? new ServiceOperationException(ServiceErrorCode.Unavailable, "Service tokens cannot be checked right now. Retry later.")
            : new ServiceOperationException(ServiceErrorCode.Unauthenticated, "The service token is not valid.");
    }

    // Every method of GreetingManager declares Actor = None, so no acting user is read.
    public Task<ServiceActor?> AuthenticateActorAsync(HttpContext context) => Task.FromResult<ServiceActor?>(null);
}
