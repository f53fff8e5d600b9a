// Stand-in for the product's cloud API: POST /api/invoke {ManagerName, MethodName, Parameters[]} with a bearer
// token that its own sign-in issued, answering from what it keeps (CloudStore), and POST /api/auth/sign-in.
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CloudStandIn;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.GetSection("CloudStandIn");
var signingKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(settings["SigningKey"]!));
var store = new CloudStore(Path.Combine(builder.Environment.ContentRootPath, settings["SeedFile"] ?? "seed.json"));
var handlers = new CloudHandlers(store);
var tokens = new JsonWebTokenHandler();
var app = builder.Build();

app.MapPost("/api/auth/sign-in", (SignInRequest request) =>
{
    var user = store.Find("Users", "Email", request.Email);
    if (user is null || user["Password"]?.ToString() != request.Password)
        return Results.Unauthorized();
    var token = tokens.CreateToken(new SecurityTokenDescriptor
    {
        Subject = new ClaimsIdentity([
            new Claim("sub", user["Id"]!.ToString()),
            new Claim("email", user["Email"]!.ToString()),
            new Claim("name", user["Name"]?.ToString() ?? string.Empty),
        ]),
        Expires = DateTime.UtcNow.AddHours(8),
        SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256),
    });
    return Results.Text(new JsonObject { ["Token"] = token }.ToJsonString(), "application/json");
});

app.MapPost("/api/invoke", async (HttpContext context) =>
{
    var header = context.Request.Headers.Authorization.ToString();
    var validation = await tokens.ValidateTokenAsync(header.StartsWith("Bearer ") ? header[7..] : string.Empty,
        new TokenValidationParameters { ValidateIssuer = false, ValidateAudience = false, IssuerSigningKey = signingKey });
    if (!validation.IsValid)
        return Results.Unauthorized();

    var body = await JsonNode.ParseAsync(context.Request.Body);
    var manager = body?["ManagerName"]?.ToString();
    var method = body?["MethodName"]?.ToString();
    var parameter = body?["Parameters"]?.AsArray().FirstOrDefault() ?? new JsonObject();
    var userId = validation.ClaimsIdentity.FindFirst("sub")?.Value ?? string.Empty;
    try
    {
        var result = handlers.Invoke($"{manager}.{method}", parameter, userId);
        return Results.Text(result?.ToJsonString() ?? "null", "application/json");
    }
    catch (CloudUserException ex)
    {
        return Results.Text("ERROR: " + ex.Message, "text/plain", statusCode: 409);
    }
    catch (KeyNotFoundException)
    {
        return Results.NotFound();
    }
});

// The other services the stand-in plays (git remotes, Supabase, Azure Resource Manager), each in a file of its own.
StandInRoutes.Map(app, store);

// Billing plays unpaid: only a test's own call grants a user AI tokens.
app.MapPost("/stand-in/token-grants/{userId}", (string userId) =>
    store.Write(() => { ((JsonObject)(store.Root["TokenGrants"] ??= new JsonObject()))[userId] = true; return Results.Ok(); }));

// What the stand-in holds, for whoever checks a run.
app.MapGet("/stand-in/state", () => Results.Text(store.Root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), "application/json"));

app.Run();

public record SignInRequest(string Email, string Password);
