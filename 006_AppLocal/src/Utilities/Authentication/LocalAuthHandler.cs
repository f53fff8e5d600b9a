/*
 * Reads each request's Authorization header into shared singletons. ParseToken keeps the raw
 * bearer token and the user's id, email and name from its claims. ValidateAccess then refuses
 * methods marked RequireAuthenticated, so it depends on ParseToken having run for the same
 * request.
 */
using App.Local.Accessors;
using App.ServiceInvoker.Interfaces;
using App.ServiceInvoker.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.JsonWebTokens;

namespace App.Local.Utilities.Authentication;

/// <summary>
/// Takes the caller's cloud bearer token: keeps it for CloudServiceAccessor and reads the signed-in user from its
/// claims. The cloud checks the token's signature on every call it is forwarded with.
/// </summary>
public class LocalAuthHandler : IAuthHandler
{
    private readonly TokenStoreService _tokenStore;
    private readonly LocalUserContextService _userContext;

    public LocalAuthHandler(TokenStoreService tokenStore, LocalUserContextService userContext)
    {
        _tokenStore = tokenStore;
        _userContext = userContext;
    }

    public void ParseToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        // The prefix check ignores case, and [7..] drops the seven characters of "Bearer ", so
        // "bearer abc" gives "abc". A header without the prefix gives null.
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;

        JsonWebToken? jwt = null;
        if (!string.IsNullOrEmpty(token))
        {
            // This only parses the token and does not check its signature. Malformed text throws
            // ArgumentException, which leaves the request anonymous.
            try { jwt = new JsonWebToken(token); }
            catch (ArgumentException) { }
        }

        // Every field is reassigned on each request, so a request without a token clears the
        // previous caller.
        _tokenStore.Token = jwt is null ? null : token;
        // A readable token whose sub claim is not a Guid still leaves UserId null.
        _userContext.UserId = jwt is not null && Guid.TryParse(Claim(jwt, "sub"), out var userId) ? userId : null;
        _userContext.UserEmail = jwt is null ? string.Empty : Claim(jwt, "email");
        _userContext.UserName = jwt is null ? string.Empty : Claim(jwt, "name");
    }

    public void ValidateAccess(MethodMetadata methodMetadata)
    {
        // Only the attribute's presence is checked, not its contents.
        if (methodMetadata.RequireAuthenticated is not null && _userContext.UserId is null)
            throw new UnauthorizedAccessException();
    }

    /// <summary>
    /// A missing or non-string claim gives an empty string.
    /// </summary>
    private static string Claim(JsonWebToken jwt, string type) =>
        jwt.TryGetPayloadValue<string>(type, out var value) ? value : string.Empty;
}
