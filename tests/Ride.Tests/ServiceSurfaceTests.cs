/*
 * Tests the service surface, which runs only managers marked for service use and answers each
 * failure with a status code. Register wires a manager under test together with an auth handler
 * whose mode string picks the caller, its permissions and whether an actor exists. One test starts
 * a real host on a free local port. Another calls the dispatcher directly with an in-memory
 * HttpContext, to see which step answers with which code. The last checks which manager shapes the
 * registry build rejects.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Endpoints;
using App.ServiceInvoker.Interfaces;
using App.ServiceInvoker.ServiceSurface;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ZensaVex.ServiceTransport.Identity;
using ZensaVex.ServiceTransport.Protocol;

namespace Ride.Tests;

public class ServiceSurfaceTests
{
    public sealed class EchoRequest { public string Text { get; set; } = ""; }
    public sealed class EchoResponse { public string Text { get; set; } = ""; public string? Caller { get; set; } public string? Actor { get; set; } }

    /// <summary>
    /// Echo needs only read permission and no actor. Its text picks a typed conflict, an unexpected
    /// exception, or a normal reply naming the caller and actor.
    /// </summary>
    [ServiceOnlyManager]
    public sealed class OrdersManager(ServiceCallContext call) : IManagerService
    {
        [RequireServicePermission("orders:read", Actor = ActorRequirement.None)]
        public Task<EchoResponse> Echo(EchoRequest request) => request.Text switch
        {
            "conflict" => throw new ServiceOperationException(ServiceErrorCode.Conflict, "taken"),
            "boom" => throw new InvalidOperationException("internal detail"),
            _ => Task.FromResult(new EchoResponse { Text = request.Text, Caller = call.RequireCaller().Name, Actor = call.Actor?.Email })
        };

        /// <summary>
        /// Save sets no actor requirement of its own, yet the cases below expect 401 when no actor
        /// is present.
        /// </summary>
        [RequireServicePermission("orders:write")]
        public Task<EchoResponse> Save(StrictRequestShapeTests.StrictRequest request) =>
            Task.FromResult(new EchoResponse { Text = request.Name ?? "", Actor = call.Actor!.Email });
    }

    private sealed class FakeAuth(string mode) : IServiceAuthHandler
    {
        /// <summary>
        /// The mode picks the outcome: no caller, an authentication failure, a caller with read
        /// only, or, for any other mode, a caller with read and write.
        /// </summary>
        public Task<ServiceCaller?> AuthenticateCallerAsync(HttpContext context) => mode switch
        {
            "none" => Task.FromResult<ServiceCaller?>(null),
            "broken" => throw new HttpRequestException("authority down"),
            "reader" => Task.FromResult<ServiceCaller?>(new("c1", "billing", new HashSet<string> { "orders:read" })),
            _ => Task.FromResult<ServiceCaller?>(new("c1", "billing", new HashSet<string> { "orders:read", "orders:write" }))
        };

        /// <summary>
        /// Only the no-actor and reader modes have no actor.
        /// </summary>
        public Task<ServiceActor?> AuthenticateActorAsync(HttpContext context) =>
            Task.FromResult(mode is "no-actor" or "reader" ? null : new ServiceActor(Guid.NewGuid(), "ana@example.com"));
    }

    private static IServiceCollection Register(IServiceCollection services, string auth) => services
        .AddServiceSurface(typeof(OrdersManager))
        .AddScoped<OrdersManager>()
        .AddSingleton<IServiceAuthHandler>(new FakeAuth(auth));

    [Fact]
    public async Task HostedEndpoint_InvokesManagerWithCallerAndActorContext()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port, which is then read back from app.Urls.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        Register(builder.Services, "writer");
        await using var app = builder.Build();
        app.MapServiceSurfaceEndpoint();
        await app.StartAsync();
        using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        var response = await client.PostAsJsonAsync(ServiceProtocol.InvokeRoute,
            new { managerName = "OrdersManager", methodName = "Save", parameter = new { name = "x" } });

        Assert.Equal(200, (int)response.StatusCode);
        Assert.Equal("no-store", response.Headers.CacheControl?.ToString());
        var body = await response.Content.ReadFromJsonAsync<EchoResponse>();
        Assert.Equal(("x", "ana@example.com"), (body!.Text, body.Actor));
    }

    /// <summary>
    /// Each case stops at a different step: no caller 401, failing authentication 503, unreadable
    /// JSON 400, missing method name 400, wrong-case manager name 404, missing permission 403,
    /// missing actor 401, unknown field 400, null parameter 400, typed conflict 409, unexpected
    /// exception 500. The last case shows that envelope and DTO property names match in any case.
    /// </summary>
    [Theory]
    [InlineData("none", """{"ManagerName":"OrdersManager","MethodName":"Echo","Parameter":{"text":"a"}}""", 401)]
    [InlineData("broken", """{"ManagerName":"OrdersManager","MethodName":"Echo","Parameter":{"text":"a"}}""", 503)]
    [InlineData("reader", "not json", 400)]
    [InlineData("reader", """{"ManagerName":"OrdersManager","Parameter":{}}""", 400)]
    [InlineData("reader", """{"ManagerName":"ordersManager","MethodName":"Echo","Parameter":{"text":"a"}}""", 404)]
    [InlineData("reader", """{"ManagerName":"OrdersManager","MethodName":"Save","Parameter":{"name":"a"}}""", 403)]
    [InlineData("no-actor", """{"ManagerName":"OrdersManager","MethodName":"Save","Parameter":{"name":"a"}}""", 401)]
    [InlineData("writer", """{"ManagerName":"OrdersManager","MethodName":"Save","Parameter":{"name":"a","extra":1}}""", 400)]
    [InlineData("reader", """{"ManagerName":"OrdersManager","MethodName":"Echo","Parameter":null}""", 400)]
    [InlineData("reader", """{"ManagerName":"OrdersManager","MethodName":"Echo","Parameter":{"text":"conflict"}}""", 409)]
    [InlineData("reader", """{"ManagerName":"OrdersManager","MethodName":"Echo","Parameter":{"text":"boom"}}""", 500)]
    [InlineData("writer", """{"managerName":"OrdersManager","methodName":"Echo","parameter":{"TEXT":"hi"}}""", 200)]
    public async Task Dispatcher_AnswersEachStepWithItsCode(string auth, string json, int status)
    {
        using var services = Register(new ServiceCollection().AddLogging(), auth).BuildServiceProvider();
        using var scope = services.CreateScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider, TraceIdentifier = "trace-1" };
        context.Request.ContentType = "application/json";
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(json));
        context.Response.Body = new MemoryStream();

        await services.GetRequiredService<ServiceSurfaceDispatcher>().HandleAsync(context);

        Assert.Equal((status, "no-store"), (context.Response.StatusCode, context.Response.Headers.CacheControl.ToString()));
        var body = JsonDocument.Parse(Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray())).RootElement;
        if (status == 200)
        {
            // Actor comes back empty even though writer mode has an actor, so with
            // ActorRequirement.None no actor reaches the call.
            Assert.Equal("hi|billing|", $"{body.GetProperty("Text")}|{body.GetProperty("Caller")}|{body.GetProperty("Actor")}");
            return;
        }
        // Error bodies are read with web defaults. The code must equal the status and the trace id
        // must be the context's, and the message must not contain the exception's text.
        var error = body.Deserialize<ServiceErrorResponse>(JsonSerializerOptions.Web)!;
        Assert.Equal((status, "trace-1"), ((int)error.Code, error.TraceId));
        Assert.DoesNotContain("internal detail", error.Message);
        // Only the extra-field case is expected to list exactly one error, UnknownField on
        // Parameter.
        Assert.Equal(json.Contains("extra"), error.Errors is [{ Field: "Parameter", Code: "UnknownField" }]);
    }

    /// <summary>
    /// Each of these types breaks one rule the registry checks, and its message fragment is
    /// asserted below.
    /// </summary>
    [ServiceOnlyManager] public class NotSealed : IManagerService { }
    [ServiceOnlyManager] public sealed class NoMarker { }
    public sealed class NotServiceOnly : IManagerService { }
    [ServiceOnlyManager] public sealed class NoPermission : IManagerService { public Task<int> Run(int a) => Task.FromResult(a); }
    [ServiceOnlyManager] public sealed class EmptyPermission : IManagerService { [RequireServicePermission(" ")] public Task<int> Run(int a) => Task.FromResult(a); }
    [ServiceOnlyManager] public sealed class TwoParameters : IManagerService { [RequireServicePermission("a:b")] public Task<int> Run(int a, int b) => Task.FromResult(a); }
    [ServiceOnlyManager] public sealed class PlainTask : IManagerService { [RequireServicePermission("a:b")] public Task Run(int a) => Task.CompletedTask; }

    [Theory]
    [InlineData(typeof(NotSealed), "public sealed")]
    [InlineData(typeof(NoMarker), "IManagerService")]
    [InlineData(typeof(NotServiceOnly), "[ServiceOnlyManager]")]
    [InlineData(typeof(NoPermission), "needs [RequireServicePermission]")]
    [InlineData(typeof(EmptyPermission), "permission is empty")]
    [InlineData(typeof(TwoParameters), "exactly one request DTO")]
    [InlineData(typeof(PlainTask), "Task<TResponse>")]
    [InlineData(typeof(OrdersManager), "duplicate manager names")]
    public void RegistryBuild_RefusesManagersOutsideTheRules(Type manager, string message)
    {
        // OrdersManager always goes first, so passing it again as the second manager gives the
        // duplicate-name case.
        var error = Assert.Throws<InvalidOperationException>(() => ServiceSurfaceRegistry.Build(typeof(OrdersManager), manager));

        Assert.Contains(message, error.Message);
    }
}
