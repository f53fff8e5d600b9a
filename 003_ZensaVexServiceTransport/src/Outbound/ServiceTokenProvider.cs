/*
 * Gets access tokens for calling the receiver API on behalf of this service. Concurrent callers
 * share one in-flight acquisition under a lock, and a new one starts only after the previous one
 * has finished, so a failed or finished acquisition is never reused. Each acquisition is limited
 * by a configured timeout and by the stopping token, and it is timed through
 * ServiceCredentialDiagnostics. CreateCredential picks the credential. A GUID managed-identity
 * client id selects federation, where a managed-identity token serves as the client assertion.
 * Otherwise, only outside Azure hosting, it uses a certificate from the current user's store.
 * Dispose cancels any running acquisition and blocks new ones.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZensaVex.ServiceTransport.Outbound;

public sealed class ServiceTokenProvider : IDisposable
{
    /// <summary>
    /// Scope of the managed-identity token that is passed as the client assertion.
    /// </summary>
    private const string TokenExchangeScope = "api://AzureADTokenExchange/.default";

    private readonly TokenCredential _credential;
    private readonly TokenRequestContext _request;
    private readonly TimeSpan _acquisitionTimeout;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _stopping;
    /// <summary>
    /// Guards _acquisition and _disposed together, so a disposed provider never starts a new
    /// acquisition.
    /// </summary>
    private readonly object _gate = new();
    private Task<string>? _acquisition;
    private bool _disposed;

    public ServiceTokenProvider(
        ServiceClientOptions options,
        ILogger<ServiceTokenProvider>? logger = null,
        CancellationToken applicationStopping = default)
        : this(CreateCredential(options, IsHostedInAzure(), logger), options, logger, applicationStopping)
    {
    }

    internal ServiceTokenProvider(
        TokenCredential credential,
        ServiceClientOptions options,
        ILogger<ServiceTokenProvider>? logger = null,
        CancellationToken applicationStopping = default)
    {
        _credential = credential;
        _request = new TokenRequestContext(new[] { $"api://{options.ReceiverApiClientId}/.default" });
        // The timeout must be above zero and at most five minutes, or construction throws.
        if (options.TokenAcquisitionTimeout <= TimeSpan.Zero || options.TokenAcquisitionTimeout > TimeSpan.FromMinutes(5))
        {
            throw new ArgumentOutOfRangeException(nameof(options.TokenAcquisitionTimeout));
        }

        _acquisitionTimeout = options.TokenAcquisitionTimeout;
        _logger = logger ?? NullLogger<ServiceTokenProvider>.Instance;
        // A linked source lets Dispose cancel acquisitions without cancelling the application's
        // token, and it still trips when the application stops.
        _stopping = CancellationTokenSource.CreateLinkedTokenSource(applicationStopping);
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Task<string> acquisition;

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _stopping.Token.ThrowIfCancellationRequested();

            // Joins a running acquisition; after any outcome (success, fault or cancellation) the
            // next call starts a new one.
            if (_acquisition is null || _acquisition.IsCompleted)
            {
                _acquisition = AcquireAsync();
                // Reads the exception of a faulted acquisition, so a fault that no caller awaited
                // is still observed.
                _ = _acquisition.ContinueWith(
                    task => _ = task.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
                    TaskScheduler.Default);
            }

            acquisition = _acquisition;
        }

        // WaitAsync lets this caller give up on its own token while the shared acquisition
        // continues for the others.
        return await acquisition.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> AcquireAsync()
    {
        // Ends the request at the configured timeout, for example 30 seconds, or earlier on
        // Dispose or application stop.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
        timeout.CancelAfter(_acquisitionTimeout);

        return await ServiceCredentialDiagnostics.MeasureAsync(_logger, "OwnerToken", async () =>
        {
            AccessToken token = await _credential.GetTokenAsync(_request, timeout.Token).ConfigureAwait(false);
            // An empty token or one already expired throws, and every caller sharing the
            // acquisition sees that fault.
            if (string.IsNullOrWhiteSpace(token.Token) || token.ExpiresOn <= DateTimeOffset.UtcNow)
            {
                throw new InvalidOperationException("The credential returned no usable service token.");
            }

            return token.Token;
        }).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Only the first call sets the flag and cancels; later calls return at once.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // Cancelling the stopping source also cancels the linked timeout source of any running
        // acquisition.
        _stopping.Cancel();
        _stopping.Dispose();
    }

    /// <summary>
    /// The environment counts as hosted whenever WEBSITE_SITE_NAME is set and non-empty.
    /// </summary>
    internal static bool IsHostedInAzure() =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"));

    internal static TokenCredential CreateCredential(
        ServiceClientOptions options,
        bool hosted,
        ILogger? logger = null)
    {
        if (!options.IsConfigured) throw new InvalidOperationException("The service client is missing its owner URL, tenant, API, caller or credential settings.");

        // Instance becomes the authority host for both credential types.
        var authority = new Uri(options.Instance);
        // A GUID managed-identity id selects federation: the callback gets a user-assigned
        // identity token for the exchange scope whenever the credential needs an assertion for
        // CallerClientId in ReceiverTenantId.
        if (Guid.TryParse(options.ManagedIdentityClientId, out _))
        {
            var managedIdentity = new ManagedIdentityCredential(
                ManagedIdentityId.FromUserAssignedClientId(options.ManagedIdentityClientId));
            var tenantId = options.ReceiverTenantId;
            var clientId = options.CallerClientId;

            return new ClientAssertionCredential(
                tenantId,
                clientId,
                async cancellationToken =>
                {
                    AccessToken token = await ServiceCredentialDiagnostics.MeasureAsync(
                            logger ?? NullLogger.Instance,
                            "ManagedIdentityAssertion",
                            async () => await managedIdentity.GetTokenAsync(
                                new TokenRequestContext(new[] { TokenExchangeScope }),
                                cancellationToken).ConfigureAwait(false))
                        .ConfigureAwait(false);
                    return token.Token;
                },
                new ClientAssertionCredentialOptions { AuthorityHost = authority });
        }

        // A hosted environment without a GUID managed-identity id fails here and never reaches the
        // certificate path.
        if (hosted) throw new InvalidOperationException("Hosted environments must use managed-identity federation; certificate credentials are for local development only.");

        // The thumbprint search with validOnly false also matches expired or untrusted
        // certificates, and the first match is used.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var certificate = store.Certificates
            .Find(X509FindType.FindByThumbprint, options.DevelopmentCertificateThumbprint, false)
            .OfType<X509Certificate2>()
            .FirstOrDefault() ?? throw new InvalidOperationException("The development service certificate is not in CurrentUser\\My.");

        return new ClientCertificateCredential(
            options.ReceiverTenantId,
            options.CallerClientId,
            certificate,
            new ClientCertificateCredentialOptions { AuthorityHost = authority });
    }
}
