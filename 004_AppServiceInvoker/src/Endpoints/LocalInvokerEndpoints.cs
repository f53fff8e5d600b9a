using App.ServiceInvoker.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace App.ServiceInvoker.Endpoints;

public static class LocalInvokerEndpoints
{
    /// <summary>
    /// Registers the invoker over the given managers. The managers themselves, an IAuthHandler and an
    /// IInsightsLogger are the host's to register.
    /// </summary>
    public static IServiceCollection AddLocalInvoker(this IServiceCollection services, params Type[] managerTypes)
    {
        services.AddSingleton(sp => new LocalInvoker(
            managerTypes, sp.GetRequiredService<IOptions<JsonOptions>>(), sp.GetRequiredService<ILogger<LocalInvoker>>()));
        return services;
    }

    public static IEndpointRouteBuilder MapLocalInvokerEndpoint(this IEndpointRouteBuilder routes, string route = "/api/invoke")
    {
        routes.MapPost(route, static context => context.RequestServices.GetRequiredService<LocalInvoker>().HandleAsync(context));
        return routes;
    }
}
