// Stand-in for the Microsoft Entra ID sign-in authority (login.microsoftonline.com/{tenant}/v2.0):
// its discovery document, its signing keys (JWKS, one RSA key made at start) and its token endpoint,
// which issues app-only v2 access tokens for the client-credentials grant to the registered clients.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var tenantId = builder.Configuration["Authority:TenantId"]!;
var apiClientId = builder.Configuration["Authority:ApiClientId"]!;
var clients = builder.Configuration.GetSection("Authority:Clients").Get<List<RegisteredClient>>() ?? [];
// A single key is made at each start, so tokens from an earlier run stop validating after a
// restart, unlike Entra ID, which publishes several keys and rotates them.
var signingKey = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
var tokens = new JsonWebTokenHandler();
var app = builder.Build();

string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";
string Issuer(HttpRequest request) => $"{Base(request)}/{tenantId}/v2.0";
bool KnownTenant(string tenant) => string.Equals(tenant, tenantId, StringComparison.OrdinalIgnoreCase);

app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (string tenant, HttpRequest request) =>
    !KnownTenant(tenant) ? Results.NotFound() : Results.Json(new Dictionary<string, object>
    {
        ["issuer"] = Issuer(request),
        ["token_endpoint"] = $"{Base(request)}/{tenantId}/oauth2/v2.0/token",
        ["authorization_endpoint"] = $"{Base(request)}/{tenantId}/oauth2/v2.0/authorize",
        ["jwks_uri"] = $"{Base(request)}/{tenantId}/discovery/v2.0/keys",
        ["response_types_supported"] = new[] { "code", "id_token", "token" },
        ["subject_types_supported"] = new[] { "pairwise" },
        ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
        ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_post", "private_key_jwt" },
        ["tenant_region_scope"] = "local",
    }));

app.MapGet("/{tenant}/discovery/v2.0/keys", (string tenant) =>
{
    if (!KnownTenant(tenant)) return Results.NotFound();
    var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(signingKey);
    return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = jwk.Kid, n = jwk.N, e = jwk.E } } });
});

// Client credentials only: a client proves itself with a certificate-signed assertion (what
// ServiceTokenProvider's certificate credential sends) or with its secret.
app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
{
    if (!KnownTenant(tenant)) return Results.NotFound();
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "client_credentials") return OAuthError("unsupported_grant_type", "Only client_credentials is served.");
    var client = clients.FirstOrDefault(c => string.Equals(c.ClientId, form["client_id"], StringComparison.OrdinalIgnoreCase));
    if (client is null) return OAuthError("unauthorized_client", "Unknown client.", 401);

    string proof;
    if (!string.IsNullOrEmpty(form["client_assertion"]))
    {
        if (string.IsNullOrEmpty(client.CertificatePath)) return OAuthError("invalid_client", "No certificate registered for this client.", 401);
        var certificate = X509CertificateLoader.LoadCertificateFromFile(client.CertificatePath);
        var check = await tokens.ValidateTokenAsync(form["client_assertion"].ToString(), new TokenValidationParameters
        {
            ValidIssuer = client.ClientId,
            ValidAudiences = [$"{Base(request)}/{tenantId}/oauth2/v2.0/token", $"{Base(request)}/{tenantId}/v2.0"],
            IssuerSigningKey = new X509SecurityKey(certificate),
            ValidAlgorithms = ["RS256", "PS256"],
        });
        if (!check.IsValid) return OAuthError("invalid_client", "Client assertion rejected: " + check.Exception?.GetType().Name, 401);
        proof = "2"; // azpacr 2: certificate
    }
    else if (!string.IsNullOrEmpty(client.Secret) && form["client_secret"] == client.Secret) proof = "1"; // azpacr 1: secret
    else return OAuthError("invalid_client", "The client did not prove its identity.", 401);

    var scope = form["scope"].ToString();
    // Only this one resource's /.default scope is accepted here, unlike Entra ID, which issues
    // app-only tokens for any resource the client has been granted.
    if (!string.Equals(scope, $"api://{apiClientId}/.default", StringComparison.OrdinalIgnoreCase))
        return OAuthError("invalid_scope", "The only resource here is api://" + apiClientId + "/.default.");

    var now = DateTime.UtcNow;
    // The lifetime is a fixed hour, and oid and sub carry the client ID. Entra ID instead varies
    // access-token lifetime and sets oid and sub to the service principal's object ID.
    var accessToken = tokens.CreateToken(new SecurityTokenDescriptor
    {
        Issuer = Issuer(request),
        Audience = apiClientId,
        IssuedAt = now,
        NotBefore = now,
        Expires = now.AddHours(1),
        SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256),
        Claims = new Dictionary<string, object>
        {
            ["tid"] = tenantId,
            ["ver"] = "2.0",
            ["idtyp"] = "app",
            ["azp"] = client.ClientId,
            ["azpacr"] = proof,
            ["oid"] = client.ClientId,
            ["sub"] = client.ClientId,
            ["roles"] = client.Roles,
        },
    });
    app.Logger.LogInformation("Issued an app-only token to {ClientId} ({Proof}) with roles [{Roles}]",
        client.ClientId, proof == "2" ? "certificate assertion" : "client secret", string.Join(", ", client.Roles));
    return Results.Json(new { token_type = "Bearer", expires_in = 3600, ext_expires_in = 3600, access_token = accessToken });
});

app.Run();

static IResult OAuthError(string error, string description, int status = 400) =>
    Results.Json(new { error, error_description = description }, statusCode: status);

sealed class RegisteredClient
{
    public string ClientId { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
    public string CertificatePath { get; set; } = string.Empty;
    public List<string> Roles { get; set; } = [];
}
