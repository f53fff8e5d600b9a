using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using App.ServiceInvoker.ServiceSurface;

namespace ServiceSurfaceExample;

public sealed record GreetingRequest(string Name);
public sealed record GreetingResponse(string Text, string Caller);

// The one manager on the service surface: public, sealed, [ServiceOnlyManager], and every public
// method gated by the app role the calling service must hold. No acting user is involved here.
[ServiceOnlyManager]
public sealed class GreetingManager(ServiceCallContext call) : IManagerService
{
    private static string _greeting = "Hello";

    [RequireServicePermission("greetings:read", Actor = ActorRequirement.None)]
    public Task<GreetingResponse> GetGreetingAsync(GreetingRequest request) =>
        Task.FromResult(new GreetingResponse($"{_greeting}, {request.Name}!", call.RequireCaller().Name));

    [RequireServicePermission("greetings:write", Actor = ActorRequirement.None)]
    public Task<GreetingResponse> SetGreetingAsync(GreetingRequest request)
    {
        _greeting = request.Name;
        return Task.FromResult(new GreetingResponse(_greeting, call.RequireCaller().Name));
    }
}
