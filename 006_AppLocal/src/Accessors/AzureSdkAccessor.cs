/*
 * Signs in to Azure with refresh tokens kept in secure local storage and drives Azure Resource
 * Manager over plain HTTP. GenerateAccessTokenForTenant turns the stored refresh token into an
 * access token and reports failure as text. RequireTokenAsync turns that result into a token or an
 * exception for the methods that take a tenant id, while the create, delete, count and permission
 * methods expect the caller to pass a token. Every Resource Manager call goes through
 * SendArmAsync, which throws AzureArmRequestException on a failed status and waits for accepted
 * long-running operations. The probe chains the same steps (stored token, refresh, permission
 * check) and maps the first step that fails to a status.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Local.Utilities.I18n;
using Contracts.Dto;
using Microsoft.Extensions.Logging;

namespace App.Local.Accessors;

/// <summary>
/// Outcome of one probe. Detail carries the error text from the refresh or permission step for
/// RefreshRejected and PermissionMissing, and is left unset for the other statuses.
/// </summary>
public sealed class AzureDeleteCredentialProbeResult
{
    public AzureDeleteCredentialStatus Status { get; init; }
    public string? Detail { get; init; }
}

/// <summary>
/// Checks step by step whether the user's stored Azure credentials for a tenant can still manage a
/// subscription, and returns at the first step that fails.
/// </summary>
public sealed class AzureSdkDeleteCredentialProbe : IAzureDeleteCredentialProbe
{
    /// <summary>
    /// Upper bound on the token refresh inside the probe. It is shorter than the 60-second request
    /// limit inside GenerateAccessTokenForTenant, so the probe can give up before the refresh does.
    /// </summary>
    private static readonly TimeSpan TokenTimeout = TimeSpan.FromSeconds(20);

    private readonly AzureSdkAccessor _azureSdkAccessor;

    public AzureSdkDeleteCredentialProbe(AzureSdkAccessor azureSdkAccessor)
    {
        _azureSdkAccessor = azureSdkAccessor;
    }

    public async Task<AzureDeleteCredentialProbeResult> ProbeAsync(
        Guid userId,
        string? tenantId,
        string subscriptionId,
        CancellationToken cancellationToken = default)
    {
        // Without a tenant the per-tenant refresh-token key below can't be formed. The probe stops
        // here instead of falling back to the common tenant as GenerateAccessTokenForTenant would.
        if (string.IsNullOrWhiteSpace(tenantId))
            return new AzureDeleteCredentialProbeResult { Status = AzureDeleteCredentialStatus.TenantMissing };

        // The stored token is read here, before the refresh, so that a missing token is reported
        // as RefreshTokenMissing. Otherwise it would come back as RefreshRejected, carrying the
        // not-found text the refresh returns.
        var refreshToken = SecureLocalStorage.GetStringValue(
            userId.ToString(),
            "AzureRefreshToken:" + tenantId);
        if (string.IsNullOrWhiteSpace(refreshToken))
            return new AzureDeleteCredentialProbeResult { Status = AzureDeleteCredentialStatus.RefreshTokenMissing };

        var tokenTask = _azureSdkAccessor.GenerateAccessTokenForTenant(userId, tenantId);
        // Races the refresh against the delay. If the cancellation token fires first, the delay
        // task ends as canceled, WhenAny returns it, and the probe reports TimedOut for that case
        // as well.
        var completedToken = await Task.WhenAny(tokenTask, Task.Delay(TokenTimeout, cancellationToken));
        if (completedToken != tokenTask)
            return new AzureDeleteCredentialProbeResult { Status = AzureDeleteCredentialStatus.TimedOut };

        // tokenTask has already completed, so this await only unwraps its result. Refresh failures
        // arrive as error text in the tuple.
        var (accessToken, error) = await tokenTask;
        if (!string.IsNullOrWhiteSpace(error) || string.IsNullOrWhiteSpace(accessToken))
        {
            return new AzureDeleteCredentialProbeResult
            {
                Status = AzureDeleteCredentialStatus.RefreshRejected,
                Detail = error
            };
        }

        var (hasCrudPermissions, permissionError) =
            await _azureSdkAccessor.CheckSubscriptionCrudPermissions(subscriptionId, accessToken);
        // A subscription where resource groups cannot be both written and deleted comes back as
        // PermissionMissing, with the reason text in Detail.
        if (!string.IsNullOrWhiteSpace(permissionError))
        {
            return new AzureDeleteCredentialProbeResult
            {
                Status = AzureDeleteCredentialStatus.PermissionMissing,
                Detail = permissionError
            };
        }

        return new AzureDeleteCredentialProbeResult { Status = AzureDeleteCredentialStatus.Ok };
    }
}

/// <summary>
/// Talks to Azure for the signed-in user: refresh-token sign-in against the login authority, then
/// plain Azure Resource Manager requests for tenants, subscriptions, permissions, resource groups,
/// App Service plans (Microsoft.Web/serverfarms), web apps (Microsoft.Web/sites) and Static Web
/// Apps (Microsoft.Web/staticSites). Both addresses come from LocalAppConfiguration.
/// </summary>
public class AzureSdkAccessor
{
    /// <summary>
    /// Requests the Resource Manager default scope. offline_access asks the authority to issue a
    /// refresh token alongside the access token.
    /// </summary>
    private const string ArmScope = "https://management.azure.com/.default offline_access";
    /// <summary>
    /// Each family of Resource Manager endpoints is pinned to its own api-version value, which is
    /// appended as a query to the paths built below.
    /// </summary>
    private const string ResourcesApiVersion = "2021-04-01";
    private const string SubscriptionsApiVersion = "2022-12-01";
    private const string AuthorizationApiVersion = "2022-04-01";
    private const string WebApiVersion = "2022-03-01";
    /// <summary>
    /// Per-request limit used for the token exchange and for each SendArmAsync call. It covers both
    /// sending the request and reading the body.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Total time WaitForOperationAsync keeps polling one long-running operation before it throws
    /// TimeoutException.
    /// </summary>
    private static readonly TimeSpan LongRunningTimeout = TimeSpan.FromMinutes(10);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly LocalAppConfiguration _appConfiguration;
    private readonly LocalUserContextService _userContextService;
    private readonly LocalizerFactory _localizerFactory;
    private readonly ILogger<AzureSdkAccessor> _logger;

    public AzureSdkAccessor(
        IHttpClientFactory httpClientFactory,
        LocalAppConfiguration appConfiguration,
        LocalUserContextService userContextService,
        LocalizerFactory localizerFactory,
        ILogger<AzureSdkAccessor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _appConfiguration = appConfiguration;
        _userContextService = userContextService;
        _localizerFactory = localizerFactory;
        _logger = logger;
    }

    /// <summary>
    /// The trailing slash is trimmed because every path passed to SendArmAsync starts with "/".
    /// This includes full resource ids read back from responses, such as serverFarmId.
    /// </summary>
    private string ArmUrl => _appConfiguration.AzureManagementUrl.TrimEnd('/');

    /// <summary>
    /// Trades the refresh token saved for the tenant ("AzureRefreshToken:{tenant}", or
    /// "AzureRefreshToken" for the common tenant when none is given) for a Resource Manager access
    /// token. Never throws: a failure comes back as an empty token and a message.
    /// </summary>
    public async Task<(string token, string? error)> GenerateAccessTokenForTenant(Guid userId, string? tenantId)
    {
        var t = await _localizerFactory.CreateAsync();
        var hasTenant = !string.IsNullOrWhiteSpace(tenantId);
        var refreshToken = SecureLocalStorage.GetStringValue(
            userId.ToString(),
            hasTenant ? "AzureRefreshToken:" + tenantId : "AzureRefreshToken");
        if (string.IsNullOrWhiteSpace(refreshToken))
            return (string.Empty, t.T(LocalStringKey.Azure_RefreshTokenNotFoundReauthRequired));

        try
        {
            // Builds {authority}/{tenant or "common"}/oauth2/v2.0/token. The form body is the
            // standard OAuth refresh_token grant for the configured client id.
            var url = $"{_appConfiguration.AzureAuthorityUrl.TrimEnd('/')}/{(hasTenant ? tenantId : "common")}/oauth2/v2.0/token";
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = _appConfiguration.AzureClientId,
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = refreshToken,
                    ["scope"] = ArmScope
                })
            };
            // One token source bounds both SendAsync and the body read. When it fires, the
            // OperationCanceledException is caught below and reported as a timeout.
            using var timeout = new CancellationTokenSource(RequestTimeout);
            using var response = await _httpClientFactory.CreateClient().SendAsync(request, timeout.Token);
            var body = await response.Content.ReadAsStringAsync(timeout.Token);
            // An empty body is parsed as "{}". This lets an error response without content still
            // reach the status-code fallback instead of failing in the parser.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = document.RootElement;
            if (!response.IsSuccessStatusCode)
            {
                // Prefers the authority's error_description, then its error code, then the HTTP
                // status name, for example "BadRequest".
                var reason = GetString(root, "error_description") ?? GetString(root, "error") ?? response.StatusCode.ToString();
                return (string.Empty, string.Format(t.T(LocalStringKey.Azure_OAuthRefreshError), reason));
            }

            // A success status without a string access_token is still returned as a failure, with
            // the access-token-missing message.
            var accessToken = GetString(root, "access_token");
            return string.IsNullOrWhiteSpace(accessToken)
                ? (string.Empty, t.T(LocalStringKey.Azure_AccessTokenMissing))
                : (accessToken, null);
        }
        catch (OperationCanceledException)
        {
            return (string.Empty, t.T(LocalStringKey.Azure_OAuthRefreshTimedOut));
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the tenant id and returned as text. This includes a
            // non-JSON body that JsonDocument.Parse rejects.
            _logger.LogWarning(ex, "Azure access token refresh failed for tenant {TenantId}.", tenantId);
            return (string.Empty, string.Format(t.T(LocalStringKey.Azure_GenerateAccessTokenException), ex.Message));
        }
    }

    /// <summary>
    /// Reads the caller's effective permissions at subscription scope and checks that resource
    /// groups can be written and deleted there. The error text, when set, says why not.
    /// </summary>
    public async Task<(bool ok, string? error)> CheckSubscriptionCrudPermissions(string subscriptionId, string accessToken)
    {
        var t = await _localizerFactory.CreateAsync();
        if (string.IsNullOrWhiteSpace(subscriptionId))
            return (false, t.T(LocalStringKey.Azure_SubscriptionIdRequired));
        if (string.IsNullOrWhiteSpace(accessToken))
            return (false, t.T(LocalStringKey.Azure_AccessTokenRequired));

        // Makes up to three tries, waiting 1 s and then 2 s between them. A timeout or a 401/403
        // answer ends the loop at once. Other failures, such as another error status or malformed
        // JSON, are retried.
        const int attempts = 3;
        string? lastError = null;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                var body = await SendArmAsync(HttpMethod.Get,
                    $"/subscriptions/{subscriptionId}/providers/Microsoft.Authorization/permissions?api-version={AuthorizationApiVersion}",
                    accessToken, null);
                using var document = JsonDocument.Parse(body);
                if (!document.RootElement.TryGetProperty("value", out var permissions) || permissions.ValueKind != JsonValueKind.Array)
                    return (false, t.T(LocalStringKey.Azure_PermissionsResponseUnexpected));

                // Actions and notActions from every entry in "value" are pooled before any check.
                // As a result, a notAction from one entry cancels a matching action granted by
                // another.
                var actions = new List<string>();
                var notActions = new List<string>();
                foreach (var permission in permissions.EnumerateArray())
                {
                    actions.AddRange(GetStrings(permission, "actions"));
                    notActions.AddRange(GetStrings(permission, "notActions"));
                }

                bool Allowed(string action) =>
                    actions.Any(pattern => MatchesAction(pattern, action)) &&
                    !notActions.Any(pattern => MatchesAction(pattern, action));

                // Both write and delete on resource groups are required. Missing either one gives
                // the same missing-permissions message.
                return Allowed("Microsoft.Resources/subscriptions/resourceGroups/write") &&
                       Allowed("Microsoft.Resources/subscriptions/resourceGroups/delete")
                    ? (true, null)
                    : (false, t.T(LocalStringKey.Azure_MissingSubscriptionWritePermissions));
            }
            catch (OperationCanceledException)
            {
                // The 60-second request timeout inside SendArmAsync surfaces as
                // OperationCanceledException and is not retried.
                return (false, t.T(LocalStringKey.Azure_PermissionsEndpointTimedOut));
            }
            catch (AzureArmRequestException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // 401 and 403 are returned at once with the exception's message and are not
                // retried.
                return (false, string.Format(t.T(LocalStringKey.Azure_CheckPermissionsException), ex.Message));
            }
            catch (Exception ex)
            {
                // Only the latest failure's message is kept, for the report after the final try.
                lastError = ex.Message;
                if (attempt < attempts)
                    await Task.Delay(TimeSpan.FromSeconds(attempt));
            }
        }

        // Reached only after three failures that were neither timeouts nor 401/403 answers.
        return (false, string.Format(t.T(LocalStringKey.Azure_PermissionsEvaluationFailed), lastError));
    }

    /// <summary>
    /// An empty token is rejected before any request is sent. Inside the try, a timeout becomes
    /// TimeoutException and any other failure becomes an InvalidOperationException wrapping the
    /// cause.
    /// </summary>
    public async Task<IEnumerable<AzureTenantDto>> GetTenantsAsync(string accessToken)
    {
        var t = await _localizerFactory.CreateAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
            throw new InvalidOperationException(t.T(LocalStringKey.Azure_AccessTokenRequiredForTenantDiscovery));

        try
        {
            var body = await SendArmAsync(HttpMethod.Get, $"/tenants?api-version={SubscriptionsApiVersion}", accessToken, null);
            using var document = JsonDocument.Parse(body);
            // The ToList at the end runs the projection before the using disposes the
            // JsonDocument; the JsonElements read by GetString are only valid while the document
            // lives. Entries without a tenantId are dropped.
            return ListValues(document.RootElement)
                .Select(tenant => new AzureTenantDto
                {
                    TenantId = GetString(tenant, "tenantId") ?? string.Empty,
                    DefaultDomain = GetString(tenant, "defaultDomain"),
                    TenantCategory = GetString(tenant, "tenantCategory"),
                    CountryCode = GetString(tenant, "countryCode"),
                    DisplayName = GetString(tenant, "displayName")
                })
                .Where(tenant => !string.IsNullOrWhiteSpace(tenant.TenantId))
                .ToList();
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException(t.T(LocalStringKey.Azure_TenantDiscoveryTimedOut));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Azure_ListTenantsFailed), ex.Message), ex);
        }
    }

    /// <summary>
    /// Lists the subscriptions the signed-in user can see in the tenant, with a token for that tenant.
    /// </summary>
    public async Task<IEnumerable<SubscriptionDto>> GetSubscriptionsAsync(string tenantId)
    {
        // A token failure propagates as InvalidOperationException from RequireTokenAsync. Request
        // failures propagate unwrapped as AzureArmRequestException.
        var token = await RequireTokenAsync(tenantId);
        var body = await SendArmAsync(HttpMethod.Get, $"/subscriptions?api-version={SubscriptionsApiVersion}", token, null);
        using var document = JsonDocument.Parse(body);
        // Unlike tenants, subscriptions without an id are kept, with empty strings for missing
        // fields. ToList again materializes the list before the document is disposed.
        return ListValues(document.RootElement)
            .Select(subscription => new SubscriptionDto
            {
                SubscriptionId = GetString(subscription, "subscriptionId") ?? string.Empty,
                DisplayName = GetString(subscription, "displayName") ?? string.Empty
            })
            .ToList();
    }

    /// <summary>
    /// Sets the SKU name and tier to the same string, for example "Standard". If the PATCH is
    /// accepted as long-running, SendArmAsync waits for it and reads the site back.
    /// </summary>
    public async Task UpdateStaticWebAppSkuAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string sku, string? tenantId)
    {
        var token = await RequireTokenAsync(tenantId);
        await SendArmAsync(HttpMethod.Patch, StaticSitePath(subscriptionId, resourceGroupName, staticWebAppName), token,
            new { sku = new { name = sku, tier = sku } });
    }

    /// <summary>
    /// Reads the Static Web App's address and SKU, and its deployment token from listSecrets.
    /// </summary>
    public async Task<StaticWebAppInfoDto> GetStaticWebAppInfoAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string? tenantId = null)
    {
        var t = await _localizerFactory.CreateAsync();
        var token = await RequireTokenAsync(tenantId);
        var path = StaticSitePath(subscriptionId, resourceGroupName, staticWebAppName);
        string body;
        try
        {
            // Only a 404 on this first read is turned into the not-found message. Failures of the
            // listSecrets call below surface as AzureArmRequestException.
            body = await SendArmAsync(HttpMethod.Get, path, token, null);
        }
        catch (AzureArmRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Azure_StaticWebAppNotFound), staticWebAppName), ex);
        }

        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        // The path holds a single "?" before api-version, so this yields
        // ".../staticSites/{name}/listSecrets?api-version=...". That POST returns the deployment
        // key as properties.apiKey.
        var secretsBody = await SendArmAsync(HttpMethod.Post, path.Replace("?", "/listSecrets?"), token, null);
        using var secrets = JsonDocument.Parse(secretsBody);
        // Static sites spell the field "defaultHostname", while web apps use "defaultHostName".
        // TryGetProperty is case-sensitive, so each spelling must match its resource type.
        var hostName = GetProperties(root) is { } properties ? GetString(properties, "defaultHostname") : null;
        return new StaticWebAppInfoDto
        {
            Name = GetString(root, "name") ?? staticWebAppName,
            Url = string.IsNullOrWhiteSpace(hostName) ? null : "https://" + hostName,
            Sku = root.TryGetProperty("sku", out var skuElement) ? GetString(skuElement, "name") : null,
            DeploymentToken = GetProperties(secrets.RootElement) is { } secretProperties ? GetString(secretProperties, "apiKey") : null
        };
    }

    /// <summary>
    /// Sends only the SKU name, for example "B1", unlike the Static Web App update, which also sets
    /// the tier.
    /// </summary>
    public async Task UpdateAppServicePlanSkuAsync(string subscriptionId, string resourceGroupName, string appServicePlanName, string sku, string? tenantId)
    {
        var token = await RequireTokenAsync(tenantId);
        await SendArmAsync(HttpMethod.Patch, ServerFarmPath(subscriptionId, resourceGroupName, appServicePlanName), token,
            new { sku = new { name = sku } });
    }

    /// <summary>
    /// Reads the web app's address, its plan and that plan's SKU, and its publish profile XML.
    /// </summary>
    public async Task<AppServiceInfoDto> GetAppServiceInfoAsync(
        string subscriptionId,
        string resourceGroupName,
        string appServiceName,
        string? subscriptionAccessToken = null,
        string? tenantId = null)
    {
        var t = await _localizerFactory.CreateAsync();
        // A caller-supplied token is used as is. Only when none is given is a token minted for the
        // signed-in user and the tenant.
        var token = string.IsNullOrWhiteSpace(subscriptionAccessToken) ? await RequireTokenAsync(tenantId) : subscriptionAccessToken;
        var path = SitePath(subscriptionId, resourceGroupName, appServiceName);
        try
        {
            var body = await SendArmAsync(HttpMethod.Get, path, token, null);
            using var document = JsonDocument.Parse(body);
            var properties = GetProperties(document.RootElement);
            var hostName = properties is { } p ? GetString(p, "defaultHostName") : null;
            // serverFarmId is the plan's full resource id, and its last segment becomes
            // AppServicePlanName: ".../serverfarms/plan1" gives "plan1". A missing id leaves both
            // the id and the name empty.
            var planId = properties is { } q ? GetString(q, "serverFarmId") ?? string.Empty : string.Empty;
            var info = new AppServiceInfoDto
            {
                Name = GetString(document.RootElement, "name") ?? appServiceName,
                Url = string.IsNullOrWhiteSpace(hostName) ? null : "https://" + hostName,
                AppServicePlanId = planId,
                AppServicePlanName = planId.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty
            };

            if (!string.IsNullOrWhiteSpace(planId))
            {
                // The plan id already starts with "/subscriptions/", so it serves directly as the
                // request path, with the web api-version appended.
                using var plan = JsonDocument.Parse(await SendArmAsync(HttpMethod.Get, $"{planId}?api-version={WebApiVersion}", token, null));
                info.AppServicePlanSku = plan.RootElement.TryGetProperty("sku", out var sku) ? GetString(sku, "name") ?? string.Empty : string.Empty;
            }

            // publishxml is a POST whose body names the profile format. The raw response body is
            // stored as the profile without parsing.
            info.PublishProfileXml = await SendArmAsync(HttpMethod.Post, path.Replace("?", "/publishxml?"), token, new { format = "WebDeploy" });
            return info;
        }
        catch (AzureArmRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Azure_AppServiceNotFoundInResourceGroup), appServiceName, resourceGroupName), ex);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // InvalidOperationException passes through unwrapped, for example a failed
            // long-running operation. Every other exception is wrapped with the retrieval-failed
            // message.
            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.AzureResource_FailedToRetrieveAppServiceInfo), ex.Message), ex);
        }
    }

    /// <summary>
    /// Creates the resource group, or leaves an existing one as it is. Returns its location.
    /// </summary>
    public async Task<string> EnsureResourceGroupAsync(string subscriptionId, string resourceGroupName, string location, string accessToken)
    {
        var path = $"/subscriptions/{subscriptionId}/resourcegroups/{resourceGroupName}?api-version={ResourcesApiVersion}";
        try
        {
            using var existing = JsonDocument.Parse(await SendArmAsync(HttpMethod.Get, path, accessToken, null));
            // An existing group returns its own location, which may differ from the one requested:
            // asking for "eastus" when the group sits in "westeurope" returns "westeurope".
            return GetString(existing.RootElement, "location") ?? location;
        }
        catch (AzureArmRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // Only a 404 leads to creation; any other error from the GET propagates. The group is
            // created with nothing but its location.
            await SendArmAsync(HttpMethod.Put, path, accessToken, new { location });
            return location;
        }
    }

    /// <summary>
    /// Creates or updates a Linux App Service plan and returns its resource id.
    /// </summary>
    public async Task<string> CreateAppServicePlanAsync(string subscriptionId, string resourceGroupName, string planName, string sku, string location, string accessToken)
    {
        var t = await _localizerFactory.CreateAsync();
        try
        {
            var body = await SendArmAsync(HttpMethod.Put, ServerFarmPath(subscriptionId, resourceGroupName, planName), accessToken,
                new { location, kind = "linux", sku = new { name = sku }, properties = new { reserved = true } });
            using var document = JsonDocument.Parse(body);
            // If the response has no string id, the id is built from the inputs in the standard
            // serverfarms form.
            return GetString(document.RootElement, "id")
                ?? $"/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Web/serverfarms/{planName}";
        }
        catch (Exception ex)
        {
            // Every failure is wrapped in InvalidOperationException with the localized
            // creation-failed message, including request errors and parse errors.
            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Azure_CreateLinuxAppServicePlanFailed), ex.Message), ex);
        }
    }

    /// <summary>
    /// Creates or updates a Linux .NET web app on the plan and returns its https address.
    /// </summary>
    public async Task<string?> CreateWebAppAsync(string subscriptionId, string resourceGroupName, string appName, string planId, string location, string accessToken)
    {
        // Places the site on the given plan id with HTTPS-only traffic, the "DOTNETCORE|10.0"
        // Linux runtime and Always On disabled. A PUT that is accepted as long-running is waited
        // on and the site read back.
        var body = await SendArmAsync(HttpMethod.Put, SitePath(subscriptionId, resourceGroupName, appName), accessToken,
            new
            {
                location,
                kind = "app,linux",
                properties = new
                {
                    serverFarmId = planId,
                    httpsOnly = true,
                    siteConfig = new { linuxFxVersion = "DOTNETCORE|10.0", alwaysOn = false }
                }
            });
        using var document = JsonDocument.Parse(body);
        var hostName = GetProperties(document.RootElement) is { } properties ? GetString(properties, "defaultHostName") : null;
        // Returns null, rather than a partial address, when the response carries no host name.
        return string.IsNullOrWhiteSpace(hostName) ? null : "https://" + hostName;
    }

    /// <summary>
    /// Creates or updates a Static Web App and returns its https address.
    /// </summary>
    public async Task<string?> CreateStaticWebAppAsync(string subscriptionId, string resourceGroupName, string name, string sku, string location, string accessToken)
    {
        // Sends an empty properties object. The SKU's name and tier get the same value, for
        // example "Free".
        var body = await SendArmAsync(HttpMethod.Put, StaticSitePath(subscriptionId, resourceGroupName, name), accessToken,
            new { location, sku = new { name = sku, tier = sku }, properties = new { } });
        using var document = JsonDocument.Parse(body);
        var hostName = GetProperties(document.RootElement) is { } properties ? GetString(properties, "defaultHostname") : null;
        return string.IsNullOrWhiteSpace(hostName) ? null : "https://" + hostName;
    }

    /// <summary>
    /// A 404 is swallowed, so deleting a resource that is already gone succeeds. An accepted delete
    /// is polled to completion before the task finishes.
    /// </summary>
    public Task DeleteStaticWebAppAsync(string subscriptionId, string resourceGroupName, string name, string accessToken) =>
        DeleteIfExistsAsync(StaticSitePath(subscriptionId, resourceGroupName, name), accessToken);

    public Task DeleteWebAppAsync(string subscriptionId, string resourceGroupName, string name, string accessToken) =>
        DeleteIfExistsAsync(SitePath(subscriptionId, resourceGroupName, name), accessToken);

    public Task DeleteAppServicePlanAsync(string subscriptionId, string resourceGroupName, string name, string accessToken) =>
        DeleteIfExistsAsync(ServerFarmPath(subscriptionId, resourceGroupName, name), accessToken);

    /// <summary>
    /// Deleting a resource group in Resource Manager also removes every resource inside it.
    /// </summary>
    public Task DeleteResourceGroupAsync(string subscriptionId, string resourceGroupName, string accessToken) =>
        DeleteIfExistsAsync($"/subscriptions/{subscriptionId}/resourcegroups/{resourceGroupName}?api-version={ResourcesApiVersion}", accessToken);

    /// <summary>
    /// Number of resources left in the group; null when the group does not exist.
    /// </summary>
    public async Task<int?> CountResourceGroupResourcesAsync(string subscriptionId, string resourceGroupName, string accessToken)
    {
        try
        {
            var body = await SendArmAsync(HttpMethod.Get,
                $"/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/resources?api-version={ResourcesApiVersion}",
                accessToken, null);
            using var document = JsonDocument.Parse(body);
            // ListValues yields nothing when "value" is missing or not an array, which counts as 0
            // rather than null.
            return ListValues(document.RootElement).Count();
        }
        catch (AzureArmRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// A token for the signed-in user in the tenant, or an exception carrying the reason.
    /// </summary>
    public async Task<string> RequireTokenAsync(string? tenantId)
    {
        var t = await _localizerFactory.CreateAsync();
        // Stored tokens are keyed per signed-in user. Without a user id there is no key to read,
        // so this throws with the access-token-required message.
        var userId = _userContextService.UserId
            ?? throw new InvalidOperationException(t.T(LocalStringKey.Azure_AccessTokenRequired));
        var (token, error) = await GenerateAccessTokenForTenant(userId, tenantId);
        // Either error text or an empty token aborts. The error, possibly null, is formatted into
        // the failure message.
        if (!string.IsNullOrWhiteSpace(error) || string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Azure_MintAccessTokenFailed), error));
        return token;
    }

    /// <summary>
    /// Shared by all four delete methods so that a missing resource counts as deleted. Other
    /// failures still throw.
    /// </summary>
    private async Task DeleteIfExistsAsync(string path, string accessToken)
    {
        try
        {
            await SendArmAsync(HttpMethod.Delete, path, accessToken, null);
        }
        catch (AzureArmRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
        }
    }

    /// <summary>
    /// Each path builder returns a resource path with the Microsoft.Web api-version already
    /// appended. Callers that add a sub-action insert it before the "?".
    /// </summary>
    private static string StaticSitePath(string subscriptionId, string resourceGroupName, string name) =>
        $"/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Web/staticSites/{name}?api-version={WebApiVersion}";

    private static string SitePath(string subscriptionId, string resourceGroupName, string name) =>
        $"/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Web/sites/{name}?api-version={WebApiVersion}";

    private static string ServerFarmPath(string subscriptionId, string resourceGroupName, string name) =>
        $"/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Web/serverfarms/{name}?api-version={WebApiVersion}";

    /// <summary>
    /// Sends one Resource Manager request and returns the body. An accepted long-running request
    /// (201/202 with an Azure-AsyncOperation or Location header) is polled until it ends; a PUT
    /// or PATCH then reads the resource back.
    /// </summary>
    private async Task<string> SendArmAsync(HttpMethod method, string pathAndQuery, string accessToken, object? payload)
    {
        var client = _httpClientFactory.CreateClient();
        // The timeout covers only this one request. Polling in WaitForOperationAsync runs under
        // its own deadline, and the read-back GET in the recursive call gets a fresh 60 seconds.
        using var timeout = new CancellationTokenSource(RequestTimeout);
        using var request = new HttpRequestMessage(method, ArmUrl + pathAndQuery);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (payload is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

        using var response = await client.SendAsync(request, timeout.Token);
        var body = await response.Content.ReadAsStringAsync(timeout.Token);
        if (!response.IsSuccessStatusCode)
            throw new AzureArmRequestException(method, pathAndQuery.Split('?')[0], response.StatusCode, body);

        // Azure-AsyncOperation is preferred, with Location as the fallback. Either is acted on
        // only when the status is 201 or 202, so a 200 carrying a Location header returns at once.
        var operationUrl = response.Headers.TryGetValues("Azure-AsyncOperation", out var asyncValues)
            ? asyncValues.FirstOrDefault()
            : response.Headers.Location?.ToString();
        if (response.StatusCode is not (HttpStatusCode.Created or HttpStatusCode.Accepted) || string.IsNullOrWhiteSpace(operationUrl))
            return body;

        await WaitForOperationAsync(client, operationUrl, accessToken);
        // After the wait, PUT and PATCH fetch the resource again, so they return it as it stands
        // after the operation. DELETE and POST return the original accepted body, which may be
        // empty.
        return method == HttpMethod.Put || method == HttpMethod.Patch
            ? await SendArmAsync(HttpMethod.Get, pathAndQuery, accessToken, null)
            : body;
    }

    private async Task WaitForOperationAsync(HttpClient client, string operationUrl, string accessToken)
    {
        // The deadline is wall-clock UTC and is checked before each poll, so the last poll can
        // start just before it passes.
        var deadline = DateTime.UtcNow + LongRunningTimeout;
        while (DateTime.UtcNow < deadline)
        {
            using var poll = new HttpRequestMessage(HttpMethod.Get, operationUrl);
            poll.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Each poll carries the bearer token of the original request.
            using var response = await client.SendAsync(poll);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new AzureArmRequestException(HttpMethod.Get, operationUrl, response.StatusCode, body);

            // A Location poll answers 202 while running; an Azure-AsyncOperation poll reports status.
            if (response.StatusCode != HttpStatusCode.Accepted)
            {
                // An empty body parses as "{}", which gives a null status and counts as done. For
                // example, a Location poll that finishes with 200 or 204 and no "status" field
                // ends the wait.
                using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                var status = GetString(document.RootElement, "status");
                if (status is null || status.Equals("Succeeded", StringComparison.OrdinalIgnoreCase))
                    return;
                // Failed and Canceled end with InvalidOperationException holding the whole body.
                // Any other status, such as "InProgress" or "Running", keeps the loop polling.
                if (status.Equals("Failed", StringComparison.OrdinalIgnoreCase) || status.Equals("Canceled", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Azure operation {status}: {body}");
            }

            // Waits for the server's Retry-After delta, or 5 seconds when the server sends none or
            // sends a date instead.
            var delay = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(5);
            await Task.Delay(delay);
        }

        throw new TimeoutException($"Azure operation did not finish within {LongRunningTimeout.TotalMinutes} minutes.");
    }

    /// <summary>
    /// Returns a list of the elements of "value", or nothing when that member is missing or not an
    /// array. The elements remain tied to the caller's JsonDocument.
    /// </summary>
    private static IEnumerable<JsonElement> ListValues(JsonElement root) =>
        root.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().ToList()
            : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Returns null unless the element is an object whose "properties" member is itself an object,
    /// so callers can test the result with "is { }".
    /// </summary>
    private static JsonElement? GetProperties(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object
            ? properties
            : null;

    /// <summary>
    /// Returns null for a non-object element, a missing member, or a member that isn't a JSON
    /// string, including numbers and JSON null. The lookup is case-sensitive.
    /// </summary>
    private static string? GetString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Skips non-string items in the array. A missing or non-array member yields an empty sequence.
    /// </summary>
    private static IEnumerable<string> GetStrings(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToList()
            : Enumerable.Empty<string>();

    /// <summary>
    /// Azure action patterns match case-insensitively, with "*" standing for any run of characters.
    /// </summary>
    private static bool MatchesAction(string pattern, string action) =>
        System.Text.RegularExpressions.Regex.IsMatch(
            action,
            "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}
