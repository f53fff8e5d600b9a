/*
 * Checks inbound bearer tokens from other services and turns them into a ServiceCaller.
 * ServiceTokenValidator cuts the token from the Authorization header and loads signing keys from
 * the issuer's OpenID configuration. It checks signature, issuer, audience and lifetime with
 * parameters from CreateParameters, then passes the claims to ValidateClaims, which checks tenant,
 * token version, app-only type and the azp allowlist. If no signing key matches, it refreshes the
 * keys once and tries again. AddZensaVexServiceAuthentication rejects incomplete options and
 * registers the options and one shared validator as singletons.
 */
using System.Security.Claims;
using ZensaVex.ServiceTransport.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace ZensaVex.ServiceTransport.Inbound;

public static class ServiceTokenValidation
{
    /// <summary>
    /// Each call returns a new object with no signing keys; ValidateSignatureAsync fills
    /// IssuerSigningKeys. Only RS256 is accepted, and expiry may be up to two minutes late.
    /// </summary>
    public static TokenValidationParameters CreateParameters(ServiceTokenValidationOptions options) => new()
    {
        ValidateIssuer = true,
        ValidIssuer = options.Issuer,
        ValidateAudience = true,
        ValidAudience = options.Audience,
        ValidateLifetime = true,
        RequireExpirationTime = true,
        RequireSignedTokens = true,
        ValidateIssuerSigningKey = true,
        ValidAlgorithms = ["RS256"],
        ClockSkew = TimeSpan.FromMinutes(2),
        NameClaimType = "azp",
        RoleClaimType = "roles"
    };

    /// <summary>
    /// Checks run in order, and the first failure returns its reason; tid is compared ignoring
    /// case, while ver and idtyp must match exactly.
    /// </summary>
    public static ServiceCallerValidationResult ValidateClaims(
        ClaimsPrincipal? principal,
        ServiceTokenValidationOptions options)
    {
        if (principal is null) return new(null, "no principal");
        if (!string.Equals(principal.FindFirst("tid")?.Value, options.TenantId, StringComparison.OrdinalIgnoreCase))
            return new(null, "wrong tenant");
        if (principal.FindFirst("ver")?.Value != "2.0") return new(null, "not a v2 token");
        if (principal.FindFirst("idtyp")?.Value != "app") return new(null, "not an app-only token");

        var clientId = principal.FindFirst("azp")?.Value;
        // The allowlist is matched ignoring case, and the clientId null check also rejects tokens
        // with no azp claim.
        var caller = options.AllowedCallers.FirstOrDefault(c =>
            string.Equals(c.ClientId, clientId, StringComparison.OrdinalIgnoreCase));
        if (clientId is null || caller is null) return new(null, "caller not allowlisted");

        // Every roles claim is collected into a case-sensitive set, and duplicates collapse. The
        // caller takes ClientId and Name from the allowlist entry, not the token's spelling.
        var roles = principal.FindAll("roles").Select(c => c.Value)
            .ToHashSet(StringComparer.Ordinal);
        return new(new(caller.ClientId, caller.Name, roles), null);
    }

    public static IServiceCollection AddZensaVexServiceAuthentication(
        this IServiceCollection services,
        ServiceTokenValidationOptions options)
    {
        // Bad settings throw at registration, before any request is validated.
        if (!options.IsConfigured) throw new InvalidOperationException("Service authentication needs a tenant, audience and at least one allowlisted caller.");
        services.AddSingleton(options);
        // One validator instance is shared, so its configuration manager's cached signing keys
        // serve all requests.
        services.AddSingleton(new ServiceTokenValidator(options));
        return services;
    }
}

public sealed class ServiceTokenValidator
{
    private readonly ServiceTokenValidationOptions _options;
    private readonly IConfigurationManager<OpenIdConnectConfiguration> _signingKeys;
    /// <summary>
    /// With claim mapping off, raw names such as tid, azp, ver and roles stay as ValidateClaims
    /// expects them.
    /// </summary>
    private readonly JsonWebTokenHandler _handler = new() { MapInboundClaims = false };

    public ServiceTokenValidator(ServiceTokenValidationOptions options)
        : this(options, new ConfigurationManager<OpenIdConnectConfiguration>(
            $"{options.Issuer}/.well-known/openid-configuration",
            new OpenIdConnectConfigurationRetriever(),
            new HttpDocumentRetriever { RequireHttps = true }))
    {
    }

    /// <summary>
    /// Lets a different configuration manager be supplied in place of the HTTP-backed one.
    /// </summary>
    internal ServiceTokenValidator(
        ServiceTokenValidationOptions options,
        IConfigurationManager<OpenIdConnectConfiguration> signingKeys)
    {
        _options = options;
        _signingKeys = signingKeys;
    }

    public async Task<ServiceCallerValidationResult> ValidateAsync(
        string? authorizationHeader,
        CancellationToken cancellationToken)
    {
        // The scheme must be "Bearer" followed by a space, in any case.
        if (string.IsNullOrWhiteSpace(authorizationHeader) ||
            !authorizationHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return new(null, "no bearer token");
        }

        // Drops the seven-character prefix and trims, so "bearer  abc " becomes "abc".
        var token = authorizationHeader["Bearer ".Length..].Trim();
        TokenValidationResult result;
        try
        {
            result = await ValidateSignatureAsync(token, cancellationToken).ConfigureAwait(false);
            // An unknown key id may mean the issuer rotated keys, so the cached configuration is
            // marked for refresh and validation runs exactly once more.
            if (!result.IsValid && result.Exception is SecurityTokenSignatureKeyNotFoundException)
            {
                _signingKeys.RequestRefresh();
                result = await ValidateSignatureAsync(token, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any non-cancellation exception, such as a failed configuration fetch, becomes an
            // Unavailable result that names only the exception type; cancellation propagates to
            // the caller.
            return new(null, "signing keys unavailable: " + exception.GetType().Name, true);
        }

        if (!result.IsValid)
        {
            // The reason is only the exception type name, or "invalid token" when there is none.
            return new(null, result.Exception?.GetType().Name ?? "invalid token");
        }

        // Tenant, version and allowlist checks run only on tokens that passed signature and
        // standard checks.
        return ServiceTokenValidation.ValidateClaims(new ClaimsPrincipal(result.ClaimsIdentity), _options);
    }

    private async Task<TokenValidationResult> ValidateSignatureAsync(string token, CancellationToken cancellationToken)
    {
        // Gets the configuration, which may be cached, on each attempt, so a refresh requested
        // between attempts takes effect on the retry.
        var configuration = await _signingKeys.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        var parameters = ServiceTokenValidation.CreateParameters(_options);
        parameters.IssuerSigningKeys = configuration.SigningKeys;
        return await _handler.ValidateTokenAsync(token, parameters).ConfigureAwait(false);
    }
}
