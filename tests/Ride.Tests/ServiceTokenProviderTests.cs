/*
 * Tests ServiceTokenProvider, which picks an Azure.Identity credential from ServiceClientOptions
 * and fetches access tokens through a TokenCredential. Options() returns a new, fully filled
 * options object on each call, so a test that changes one property does not affect another.
 * FakeCredential counts its calls, records the requested scopes and returns whatever task its
 * delegate hands back. That lets a test keep a token request open with a TaskCompletionSource and
 * decide later whether it fails or succeeds.
 */
using Azure.Core;
using Azure.Identity;
using ZensaVex.ServiceTransport.Outbound;

namespace Ride.Tests;

public class ServiceTokenProviderTests
{
    private static ServiceClientOptions Options() => new()
    {
        OwnerBaseUrl = "https://owner.example",
        ReceiverTenantId = "11111111-1111-1111-1111-111111111111",
        ReceiverApiClientId = "22222222-2222-2222-2222-222222222222",
        CallerClientId = "33333333-3333-3333-3333-333333333333",
        DevelopmentCertificateThumbprint = "0000000000000000000000000000000000000000"
    };

    /// <summary>
    /// The delegate is called on every request, so a test can change what the next request returns
    /// by changing what the delegate captures.
    /// </summary>
    private sealed class FakeCredential(Func<Task<AccessToken>> next) : TokenCredential
    {
        /// <summary>
        /// Read by the sharing test: two overlapping calls plus one later call must add up to 2.
        /// </summary>
        public int Calls;
        public string[]? Scopes;

        public override async ValueTask<AccessToken> GetTokenAsync(TokenRequestContext request, CancellationToken cancel)
        {
            Calls++;
            Scopes = request.Scopes;
            return await next();
        }

        /// <summary>
        /// The synchronous overload goes through GetTokenAsync, so calls through either overload
        /// are counted and recorded the same way.
        /// </summary>
        public override AccessToken GetToken(TokenRequestContext request, CancellationToken cancel) =>
            GetTokenAsync(request, cancel).AsTask().GetAwaiter().GetResult();
    }

    [Theory]
    [InlineData("unconfigured", false, "owner URL")]
    [InlineData("certificate", true, "managed-identity federation")]
    [InlineData("certificate", false, "not in CurrentUser")]
    public void CreateCredential_RefusesUnusableConfiguration(string setup, bool hosted, string message)
    {
        var options = Options();
        // Only the "unconfigured" row changes the options: the caller client id becomes a word
        // that is not a GUID. The certificate rows keep the options whole and differ only in
        // hosted, so each expected message depends on hosted alone.
        if (setup == "unconfigured") options.CallerClientId = "billing";

        var error = Assert.Throws<InvalidOperationException>(() => ServiceTokenProvider.CreateCredential(options, hosted));

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void CreateCredential_UsesFederation_ForManagedIdentityClientId()
    {
        var options = Options();
        // With a managed identity client id set and hosted true, the test expects a
        // ClientAssertionCredential rather than the certificate route.
        options.ManagedIdentityClientId = "44444444-4444-4444-4444-444444444444";

        Assert.IsType<ClientAssertionCredential>(ServiceTokenProvider.CreateCredential(options, hosted: true));
    }

    [Fact]
    public async Task GetAccessTokenAsync_SharesOneAcquisition_AndNeverCachesAFailure()
    {
        // The task stays unfinished until SetException, so both calls below start while the first
        // request is still pending.
        var pending = new TaskCompletionSource<AccessToken>();
        var credential = new FakeCredential(() => pending.Task);
        var provider = new ServiceTokenProvider(credential, Options());

        var first = provider.GetAccessTokenAsync(default);
        var second = provider.GetAccessTokenAsync(default);
        // The failure comes only after both calls have started, so both must see this same
        // exception.
        pending.SetException(new AuthenticationFailedException("denied"));

        await Assert.ThrowsAsync<AuthenticationFailedException>(() => first);
        await Assert.ThrowsAsync<AuthenticationFailedException>(() => second);
        Assert.Equal(["api://22222222-2222-2222-2222-222222222222/.default"], credential.Scopes!);

        // The lambda captures the variable pending, not its value, so the next request gets this
        // new, already completed task.
        pending = new TaskCompletionSource<AccessToken>();
        pending.SetResult(new AccessToken("token", DateTimeOffset.UtcNow.AddHours(1)));
        Assert.Equal("token", await provider.GetAccessTokenAsync(default));
        // Two calls in total means the two overlapping calls shared one request, and the failure
        // was not kept: the third call made a fresh request.
        Assert.Equal(2, credential.Calls);

        provider.Dispose();
        await Assert.ThrowsAsync<ObjectDisposedException>(() => provider.GetAccessTokenAsync(default));
    }

    /// <summary>
    /// One row has a whitespace token with an hour left; the other has a real token that expired a
    /// minute ago. Both must be refused.
    /// </summary>
    [Theory]
    [InlineData(" ", 60)]
    [InlineData("token", -1)]
    public async Task GetAccessTokenAsync_RefusesBlankOrExpiredToken(string token, int minutesLeft)
    {
        var credential = new FakeCredential(() =>
            Task.FromResult(new AccessToken(token, DateTimeOffset.UtcNow.AddMinutes(minutesLeft))));
        using var provider = new ServiceTokenProvider(credential, Options());

        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.GetAccessTokenAsync(default));
    }
}
