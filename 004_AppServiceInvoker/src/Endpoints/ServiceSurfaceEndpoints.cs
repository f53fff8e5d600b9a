/*
 * Registers the service surface's services and maps a single POST route that hands each request to
 * the dispatcher. AddServiceSurface must run first, because the route resolves the dispatcher from
 * the request services.
 */
using System;
using App.ServiceInvoker.ServiceSurface;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace App.ServiceInvoker.Endpoints;

public static class ServiceSurfaceEndpoints
{
    public static IServiceCollection AddServiceSurface(this IServiceCollection services, params Type[] managerTypes)
    {
        // Builds the registry once, at registration, from the given manager types.
        services.AddSingleton(ServiceSurfaceRegistry.Build(managerTypes));
        // Uses default serializer options when the container has none registered.
        services.AddSingleton(sp => new ServiceSurfaceSerializer(sp.GetService<JsonSerializerOptions>() ?? new JsonSerializerOptions()));
        services.AddSingleton<ServiceSurfaceDispatcher>();
        // Scoped, so each request gets its own call context.
        services.AddScoped<ServiceCallContext>();

        return services;
    }

    public static IEndpointRouteBuilder MapServiceSurfaceEndpoint(this IEndpointRouteBuilder routes, string route = "/api/service/v1/invoke")
    {
        // Resolves the singleton dispatcher on each request rather than capturing it.
        routes.MapPost(route, static context =>
            context.RequestServices.GetRequiredService<ServiceSurfaceDispatcher>().HandleAsync(context));

        return routes;
    }
}
