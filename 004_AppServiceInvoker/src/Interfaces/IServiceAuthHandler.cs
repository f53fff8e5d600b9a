using System.Threading.Tasks;
using ZensaVex.ServiceTransport.Identity;
using Microsoft.AspNetCore.Http;

namespace App.ServiceInvoker.Interfaces;

/// <summary>
/// Caller and actor are authenticated by separate calls, and either may come back null
/// independently.
/// </summary>
public interface IServiceAuthHandler
{
    /// <summary>Authenticates the calling service on a request carrying service-to-service
    /// credentials, or returns null when the request carries none.</summary>
    Task<ServiceCaller?> AuthenticateCallerAsync(HttpContext context);

    /// <summary>Reads and authenticates the actor the caller designates, or returns null when none
    /// is designated.</summary>
    Task<ServiceActor?> AuthenticateActorAsync(HttpContext context);
}
