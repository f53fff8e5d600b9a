// `serve`: the host of the service surface. `call`: a calling service that takes its token from
// ServiceTokenProvider and makes a few calls, printing what came back.
using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.ServiceInvoker.Endpoints;
using App.ServiceInvoker.Interfaces;
using ServiceSurfaceExample;
using ZensaVex.ServiceTransport.Inbound;
using ZensaVex.ServiceTransport.Outbound;
using ZensaVex.ServiceTransport.Protocol;

// The first argument picks the mode. Any value other than serve or call prints the usage line and
// exits with 2.
var mode = args.FirstOrDefault();
var directToken = args.Contains("--direct-token"); // call: skip ServiceTokenProvider (README.md)
// The mode and the flag are removed so that only the remaining arguments reach the builder's
// command-line configuration.
var builder = WebApplication.CreateBuilder(args.Skip(1).Where(a => a != "--direct-token").ToArray());

if (mode == "serve")
{
    builder.Services.AddZensaVexServiceAuthentication(
        builder.Configuration.GetSection("ServiceAuth").Get<ServiceTokenValidationOptions>()!);
    builder.Services.AddSingleton<IServiceAuthHandler, ServiceTokenAuthHandler>();
    // GreetingManager is resolved per request scope. Its _greeting field is static, though, so a
    // value set in one call is seen by later calls.
    builder.Services.AddServiceSurface(typeof(GreetingManager));
    builder.Services.AddScoped<GreetingManager>();
    var app = builder.Build();
    app.MapServiceSurfaceEndpoint();
    app.Run();
    return 0;
}
if (mode != "call")
{
    Console.Error.WriteLine("usage: ServiceSurfaceExample serve | call [--direct-token]");
    return 2;
}

// This section supplies the client options and also FallbackClientSecret, which the fallback
// branch reads.
var settings = builder.Configuration.GetSection("ServiceClient");
var options = settings.Get<ServiceClientOptions>()!;
using var loggers = LoggerFactory.Create(l => l.AddSimpleConsole(o => o.SingleLine = true));
string token;
var started = System.Diagnostics.Stopwatch.StartNew();
try
{
    // Throwing here sends --direct-token down the same fallback path as a failure of the provider.
    if (directToken) throw new InvalidOperationException("--direct-token was given.");
    using var provider = new ServiceTokenProvider(options, loggers.CreateLogger<ServiceTokenProvider>());
    token = await provider.GetAccessTokenAsync(CancellationToken.None);
    Console.WriteLine($"token: from ServiceTokenProvider (certificate credential) in {started.Elapsed.TotalSeconds:0.0} s");
}
catch (Exception ex)
{
    // See README.md: the fallback takes the token from the stand-in's token endpoint directly.
    Console.WriteLine(directToken ? "token: ServiceTokenProvider skipped (--direct-token)"
        : $"token: ServiceTokenProvider failed after {started.Elapsed.TotalSeconds:0.0} s ({ex.GetType().Name}: {ex.Message.Split('\n')[0]})");
    using var authority = new HttpClient();
    var response = await authority.PostAsync($"{options.Instance}/{options.ReceiverTenantId}/oauth2/v2.0/token",
        new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = options.CallerClientId,
            ["client_secret"] = settings["FallbackClientSecret"]!,
            ["scope"] = $"api://{options.ReceiverApiClientId}/.default",
        }));
    token = (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>())!["access_token"]!.ToString();
    Console.WriteLine("token: from the authority stand-in's token endpoint (client secret)");
}

// The same token with "greetings:write" added to its roles: the signature no longer matches.
var parts = token.Split('.');
// The payload is the middle, base64url-encoded segment. It must hold a "roles" array, or the
// null-forgiving access throws.
var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!;
claims["roles"]!.AsArray().Add("greetings:write");
// The header and the original signature are reused unchanged; only the payload is re-encoded.
var forged = $"{parts[0]}.{Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims.ToJsonString()))}.{parts[2]}";

// InvokeRoute is resolved relative to OwnerBaseUrl.
using var http = new HttpClient { BaseAddress = new Uri(options.OwnerBaseUrl) };
// Four calls follow, each printing its status code and raw body: a read with the token, a write
// the token's roles don't grant, a read with no token, and a write with the edited roles.
await Call("GetGreetingAsync with the token", "GetGreetingAsync", token);
await Call("SetGreetingAsync with the token (role not granted)", "SetGreetingAsync", token);
await Call("GetGreetingAsync without a token", "GetGreetingAsync", null);
await Call("SetGreetingAsync with the roles edited", "SetGreetingAsync", forged);
return 0;

// Posts the manager name, the method and a parameter of Name "Ada" as JSON.
async Task Call(string title, string method, string? bearer)
{
    using var request = new HttpRequestMessage(HttpMethod.Post, ServiceProtocol.InvokeRoute)
    {
        Content = JsonContent.Create(new { ManagerName = "GreetingManager", MethodName = method, Parameter = new { Name = "Ada" } }),
    };
    // With a null bearer, no Authorization header is sent at all.
    if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
    using var response = await http.SendAsync(request);
    Console.WriteLine($"{title}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
}

