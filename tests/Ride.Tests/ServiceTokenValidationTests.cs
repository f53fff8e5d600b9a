/*
 * Tests the inbound side: ServiceTokenValidator reads a bearer header, checks the JWT signature
 * against keys from an IConfigurationManager, and reports a Caller, a FailureReason, or
 * Unavailable. ServiceTokenValidation.ValidateClaims checks the tenant, version, identity type and
 * allowlisted caller on a principal. AddZensaVexServiceAuthentication validates the options and
 * registers them. Tokens are real RS256 JWTs made with JsonWebTokenHandler and signed by one of
 * two in-memory RSA keys. SigningKeys serves those keys, can swap in another set when a refresh is
 * requested, or can throw to act as an authority that cannot be reached.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using ZensaVex.ServiceTransport.Inbound;

namespace Ride.Tests;

public class ServiceTokenValidationTests
{
    private const string Tenant = "11111111-1111-1111-1111-111111111111";
    private const string Audience = "22222222-2222-2222-2222-222222222222";
    private const string CallerId = "33333333-3333-3333-3333-333333333333";

    /// <summary>
    /// Published is what SigningKeys serves from the start. Rotated is either served only after a
    /// refresh, or never served at all.
    /// </summary>
    private static readonly RsaSecurityKey Published = NewKey("k1");
    private static readonly RsaSecurityKey Rotated = NewKey("k2");

    /// <summary>
    /// The KeyId goes into the token header as kid, which is what lets the validator find the
    /// matching key or notice that it has none.
    /// </summary>
    private static RsaSecurityKey NewKey(string kid) => new(RSA.Create(2048)) { KeyId = kid };

    private static ServiceTokenValidationOptions Options() => new()
    {
        TenantId = Tenant,
        Audience = Audience,
        AllowedCallers = { new AllowedServiceCaller { ClientId = CallerId, Name = "billing" } }
    };

    /// <summary>
    /// With no arguments, the token is valid now: it expires in 10 minutes and NotBefore is 20
    /// minutes earlier. With expires set to 3 minutes ago, NotBefore is 23 minutes ago, so expiry
    /// is the only check that fails. The issuer defaults to Options().Issuer, so only the "issuer"
    /// row gets an issuer the validator does not expect.
    /// </summary>
    private static string Token(RsaSecurityKey key, string? audience = null, DateTime? expires = null, string? issuer = null) =>
        new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer ?? Options().Issuer,
            Audience = audience ?? Audience,
            NotBefore = (expires ?? DateTime.UtcNow.AddMinutes(10)).AddMinutes(-20),
            Expires = expires ?? DateTime.UtcNow.AddMinutes(10),
            Claims = new Dictionary<string, object>
            {
                ["tid"] = Tenant, ["ver"] = "2.0", ["idtyp"] = "app",
                ["azp"] = CallerId.ToUpperInvariant(), ["roles"] = new[] { "orders:read" }
            },
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256)
        });

    /// <summary>
    /// GetConfigurationAsync builds a fresh configuration from Keys on each call, so a
    /// RequestRefresh takes effect on the next fetch.
    /// </summary>
    private sealed class SigningKeys(params SecurityKey[] keys) : IConfigurationManager<OpenIdConnectConfiguration>
    {
        public SecurityKey[] Keys = keys;
        public SecurityKey[]? AfterRefresh;
        public bool Fail;
        public int Refreshes;

        public Task<OpenIdConnectConfiguration> GetConfigurationAsync(CancellationToken cancel)
        {
            // The validator is expected to turn this exception into Unavailable rather than a
            // token rejection.
            if (Fail) throw new HttpRequestException("authority down");
            var configuration = new OpenIdConnectConfiguration();
            foreach (var key in Keys) configuration.SigningKeys.Add(key);
            return Task.FromResult(configuration);
        }

        public void RequestRefresh()
        {
            Refreshes++;
            // When AfterRefresh is null, a refresh leaves the keys as they were, so an unknown kid
            // is still unknown afterwards.
            Keys = AfterRefresh ?? Keys;
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ValidateAsync_AcceptsSignedToken_RefreshingKeysOnceOnUnknownKid(bool rotated)
    {
        // In the rotated case, the token is signed with Rotated, which appears only after a
        // refresh. Success therefore requires exactly one refresh, and the plain case requires
        // none.
        var keys = rotated ? new SigningKeys(Published) { AfterRefresh = [Rotated] } : new SigningKeys(Published);
        var validator = new ServiceTokenValidator(Options(), keys);

        var result = await validator.ValidateAsync("Bearer " + Token(rotated ? Rotated : Published), default);

        Assert.True(result.Succeeded, result.FailureReason);
        // The returned name and id come from the allowlist entry, not from the token's upper-case
        // azp.
        Assert.Equal(("billing", CallerId), (result.Caller!.Name, result.Caller.ClientId));
        // Role checks are case-sensitive: "orders:read" matches, while "Orders:Read" does not.
        Assert.Equal((true, false), (result.Caller.HasRole("orders:read"), result.Caller.HasRole("Orders:Read")));
        Assert.Equal(rotated ? 1 : 0, keys.Refreshes);
    }

    [Theory]
    [InlineData(null, "no bearer token")]
    [InlineData("Basic abc", "no bearer token")]
    [InlineData("unknown-key", nameof(SecurityTokenSignatureKeyNotFoundException))]
    [InlineData("audience", nameof(SecurityTokenInvalidAudienceException))]
    [InlineData("issuer", nameof(SecurityTokenInvalidIssuerException))]
    [InlineData("expired", nameof(SecurityTokenExpiredException))]
    public async Task ValidateAsync_RejectsBadTokens(string? kind, string reason)
    {
        var keys = new SigningKeys(Published);
        // Each row breaks exactly one thing. The null and "Basic abc" rows go through the default
        // arm unchanged, as a missing header and a non-bearer scheme.
        var header = kind switch
        {
            "unknown-key" => "Bearer " + Token(Rotated),
            "audience" => "Bearer " + Token(Published, audience: Guid.NewGuid().ToString()),
            "issuer" => "Bearer " + Token(Published, issuer: $"https://login.microsoftonline.com/{Guid.NewGuid()}/v2.0"),
            "expired" => "Bearer " + Token(Published, expires: DateTime.UtcNow.AddMinutes(-3)),
            _ => kind
        };

        var result = await new ServiceTokenValidator(Options(), keys).ValidateAsync(header, default);

        Assert.Equal((null, reason, false), (result.Caller, result.FailureReason, result.Unavailable));
        // An unknown kid may cause at most one refresh before the token is rejected.
        Assert.True(keys.Refreshes <= 1);
    }

    [Fact]
    public async Task ValidateAsync_ReportsUnavailable_WhenSigningKeysCannotBeFetched()
    {
        // The key set is empty and every fetch throws, so signature checking cannot even begin.
        var validator = new ServiceTokenValidator(Options(), new SigningKeys { Fail = true });

        var result = await validator.ValidateAsync("Bearer " + Token(Published), default);

        Assert.True(result.Unavailable);
        Assert.Null(result.Caller);
    }

    private static ClaimsPrincipal Principal(params (string Type, string Value)[] claims) =>
        new(new ClaimsIdentity(claims.Select(c => new Claim(c.Type, c.Value)), "test"));

    [Theory]
    [InlineData(null, null, "no principal")]
    [InlineData("tid", "44444444-4444-4444-4444-444444444444", "wrong tenant")]
    [InlineData("ver", "1.0", "not a v2 token")]
    [InlineData("idtyp", "user", "not an app-only token")]
    [InlineData("azp", "55555555-5555-5555-5555-555555555555", "caller not allowlisted")]
    [InlineData("azp", null, "caller not allowlisted")]
    public void ValidateClaims_RejectsEachFailedCheck(string? claim, string? value, string reason)
    {
        // The baseline passes every check. tid is upper-cased to show that the tenant comparison
        // ignores case.
        var claims = new Dictionary<string, string?>
        {
            ["tid"] = Tenant.ToUpperInvariant(), ["ver"] = "2.0", ["idtyp"] = "app", ["azp"] = CallerId
        };
        // A null value later removes the claim entirely, because the filter below drops it. A null
        // claim means no principal at all.
        if (claim is not null) claims[claim] = value;
        var principal = claim is null
            ? null
            : Principal(claims.Where(c => c.Value is not null).Select(c => (c.Key, c.Value!)).ToArray());

        Assert.Equal(reason, ServiceTokenValidation.ValidateClaims(principal, Options()).FailureReason);
    }

    [Theory]
    [InlineData("tenant")]
    [InlineData("caller-name")]
    public void AddZensaVexServiceAuthentication_RefusesIncompleteOptions(string missing)
    {
        var options = Options();
        // Only two rows reach this switch: a tenant id that is not a GUID, and a caller name that
        // is only whitespace.
        switch (missing)
        {
            case "tenant": options.TenantId = "contoso"; break;
            case "audience": options.Audience = "api://orders"; break;
            case "caller-id": options.AllowedCallers[0].ClientId = "billing"; break;
            case "caller-name": options.AllowedCallers[0].Name = " "; break;
        }

        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddZensaVexServiceAuthentication(options));
    }

    [Fact]
    public void AddZensaVexServiceAuthentication_RegistersOptionsAndOneSharedValidator()
    {
        var options = Options();
        using var provider = new ServiceCollection().AddZensaVexServiceAuthentication(options).BuildServiceProvider();

        Assert.Same(options, provider.GetRequiredService<ServiceTokenValidationOptions>());
        // Two resolutions return the same instance, so the validator is registered as a single
        // shared object.
        Assert.Same(provider.GetRequiredService<ServiceTokenValidator>(), provider.GetRequiredService<ServiceTokenValidator>());
    }
}
