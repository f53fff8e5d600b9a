using ZensaVex.ServiceTransport.Identity;

namespace App.ServiceInvoker.ServiceSurface;

// Per-request carrier populated by the dispatcher once the caller (and, where
// required, the actor) has authenticated.
public sealed class ServiceCallContext
{
    // The authenticated calling service, once known.
    public ServiceCaller? Caller { get; private set; }

    // The acting user account, when the operation requires one.
    public ServiceActor? Actor { get; private set; }

    // The calling service, failing loudly if the request has not authenticated one.
    public ServiceCaller RequireCaller() => Caller ?? throw new InvalidOperationException(
        "No authenticated service caller for this request.");

    /// <summary>
    /// Call this once per request, after authentication; a second call throws, so a caller and
    /// actor already recorded cannot be swapped later in the request.
    /// </summary>
    public void Set(ServiceCaller caller, ServiceActor? actor)
    {
        // The check only covers Caller, so a context holding an actor but no caller cannot arise
        // through this method.
        if (Caller is not null) throw new InvalidOperationException(
            "The service call context is already set for this request.");
        Caller = caller;
        Actor = actor;
    }
}
