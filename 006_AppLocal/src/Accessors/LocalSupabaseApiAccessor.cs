/*
 * Wraps the Supabase Management API over HTTP, with one Bearer personal access token passed into
 * every call. It checks tokens and organization access, lists and creates organizations, creates,
 * polls and deletes projects, reads the database host, and sets the database password. It also
 * finds or creates API keys and patches auth URLs. Most calls go through SendRequestAsync, which
 * throws a generic localized exception on any non-success status. The other methods build their
 * own requests so they can map status codes to typed results or to SupabaseManagementApiException.
 * The only shared state is the trimmed base URL, the client factory, the localizer factory, the
 * logger and the settle delay; each call creates a fresh client from the factory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.ApplicationResources;
using Contracts.Dto;
using App.Local.Models;
using App.Local.Utilities.I18n;
using Microsoft.Extensions.Logging;

namespace App.Local.Accessors;

/// <summary>
/// Every endpoint path starts with "/v1/..." and is appended straight to BaseUrl, so callers pass
/// only the path and never a full URL.
/// </summary>
public class LocalSupabaseApiAccessor
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Holds the configured API URL with any trailing '/' removed, so that BaseUrl + "/v1/projects"
    /// never produces a double slash.
    /// </summary>
    private readonly string BaseUrl;
    private readonly string _clientId;
    private readonly LocalizerFactory _localizerFactory;
    private readonly ILogger<LocalSupabaseApiAccessor> _logger;

    /// <summary>
    /// Exact, case-sensitive name that EnsureSecretKeyAsync searches for among existing secret keys
    /// and uses when it creates a new one.
    /// </summary>
    public const string StudioSecretKeyName = "zensavex_studio";
    /// <summary>
    /// Alias of BaseUrl; IsPatValidAsync uses it while the other methods use BaseUrl directly, and
    /// both resolve to the same value.
    /// </summary>
    private string SupabaseManagementBaseUrl => BaseUrl;

    /// <summary>
    /// How long WaitForProjectToBeReady pauses after a project first reports an ACTIVE status
    /// before it returns true.
    /// </summary>
    public TimeSpan HealthySettleDelay { get; init; } = TimeSpan.FromSeconds(60);

    public LocalSupabaseApiAccessor(IHttpClientFactory httpClientFactory, LocalAppConfiguration appConfig, LocalizerFactory localizerFactory, ILogger<LocalSupabaseApiAccessor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _clientId = appConfig.SupabaseAppClientId;
        BaseUrl = appConfig.SupabaseApiUrl.TrimEnd('/');
        // Replaces the 60-second default with the configured number of seconds, so a setting of 0
        // removes the pause; an object initializer after construction can still override it
        // through init.
        HealthySettleDelay = TimeSpan.FromSeconds(appConfig.SupabaseHealthySettleSeconds);
        _localizerFactory = localizerFactory;
        _logger = logger;
    }

    /// <summary>
    /// Reports whether the token can list organizations, as a plain yes or no. Any non-success
    /// status ends as false: 401 and 403 return directly, and other statuses make
    /// EnsureSuccessStatusCode throw into the catch. Network errors also return false.
    /// </summary>
    public async Task<bool> IsPatValidAsync(string userToken)
    {
        try
        {
            var url = $"{SupabaseManagementBaseUrl}/v1/organizations";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);

            var httpClient = _httpClientFactory.CreateClient();
            var response = await httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode) return true;
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden) return false;

            response.EnsureSuccessStatusCode();
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Verifies that the Supabase PAT can read the organization that ZensaVex was created in.
    /// A valid PAT may still belong to another organization, so existence checks must also
    /// compare the selected organization instead of treating any successful response as useful.
    /// </summary>
    public async Task<SupabaseOrganizationAccessResult> CheckOrganizationAccessAsync(
        string? userToken,
        string? requiredOrganizationId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userToken))
            return new SupabaseOrganizationAccessResult { Status = SupabaseOrganizationAccessStatus.AuthenticationRequired };

        if (string.IsNullOrWhiteSpace(requiredOrganizationId))
        {
            _logger.LogWarning("Supabase organization access check cannot run without a required organization ID.");
            return new SupabaseOrganizationAccessResult { Status = SupabaseOrganizationAccessStatus.Failed };
        }

        // Kept as a constant so every log line and result below refers to the same path.
        const string endpoint = "/v1/organizations";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);

            var httpClient = _httpClientFactory.CreateClient();
            using var response = await httpClient.SendAsync(request, cancellationToken);
            // Stored as an int so the switch can test the 5xx range and the results can carry the
            // raw code.
            var statusCode = (int)response.StatusCode;

            if (!response.IsSuccessStatusCode)
            {
                // Maps the failure to a category, for example 401 to AuthenticationRequired, 429
                // to RateLimited and 503 to ProviderUnavailable; a 404 falls through to Failed.
                var status = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => SupabaseOrganizationAccessStatus.AuthenticationRequired,
                    HttpStatusCode.Forbidden => SupabaseOrganizationAccessStatus.PermissionDenied,
                    HttpStatusCode.TooManyRequests => SupabaseOrganizationAccessStatus.RateLimited,
                    _ when statusCode >= 500 => SupabaseOrganizationAccessStatus.ProviderUnavailable,
                    _ => SupabaseOrganizationAccessStatus.Failed
                };
                _logger.LogWarning(
                    "Supabase organization access check failed for {Endpoint} with HTTP status {StatusCode} and category {Category}.",
                    endpoint,
                    statusCode,
                    status);
                return new SupabaseOrganizationAccessResult { Status = status, HttpStatusCode = statusCode };
            }

            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(contentStream, cancellationToken: cancellationToken);

            // A success body that is not a JSON array is treated as a failure rather than as "no
            // organizations".
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                _logger.LogWarning(
                    "Supabase organization access check returned an unexpected response shape for {Endpoint}.",
                    endpoint);
                return new SupabaseOrganizationAccessResult
                {
                    Status = SupabaseOrganizationAccessStatus.Failed,
                    HttpStatusCode = statusCode
                };
            }

            var organizations = document.RootElement
                .EnumerateArray()
                .ToList();
            // Keeps only object entries that have a string id or slug; TryGetString yields null
            // for numeric or missing values, so such entries are dropped.
            var parseableOrganizations = organizations
                .Where(org => org.ValueKind == JsonValueKind.Object)
                .Select(org => new
                {
                    Id = TryGetString(org, "id"),
                    Slug = TryGetString(org, "slug")
                })
                .Where(org => !string.IsNullOrWhiteSpace(org.Id) || !string.IsNullOrWhiteSpace(org.Slug))
                .ToList();

            // Fails only when entries exist but none can be identified. An empty array skips this
            // and ends below as PermissionDenied, because nothing can match.
            if (organizations.Count > 0 && parseableOrganizations.Count == 0)
            {
                _logger.LogWarning(
                    "Supabase organization access check returned organizations without usable identifiers for {Endpoint}.",
                    endpoint);
                return new SupabaseOrganizationAccessResult
                {
                    Status = SupabaseOrganizationAccessStatus.Failed,
                    HttpStatusCode = statusCode
                };
            }

            // The required ID may be either a slug or an id and is compared ordinally, so case
            // must match exactly; the first entry matching on either field wins.
            var requiredOrg = parseableOrganizations.FirstOrDefault(org =>
                    string.Equals(org.Slug, requiredOrganizationId, StringComparison.Ordinal) ||
                    string.Equals(org.Id, requiredOrganizationId, StringComparison.Ordinal));
            var hasRequiredAccess = requiredOrg is not null;

            if (!hasRequiredAccess)
            {
                _logger.LogInformation(
                    "Supabase organization access check did not include required organization {OrganizationId}.",
                    requiredOrganizationId);
            }

            // A valid token that lacks the required organization yields PermissionDenied, not
            // AuthenticationRequired. The reported identifier prefers the slug and falls back to
            // the id.
            return new SupabaseOrganizationAccessResult
            {
                Status = hasRequiredAccess
                    ? SupabaseOrganizationAccessStatus.Available
                    : SupabaseOrganizationAccessStatus.PermissionDenied,
                HttpStatusCode = statusCode,
                OrganizationSlug = requiredOrg?.Slug ?? requiredOrg?.Id
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter ties this result to the caller's token, so a cancellation is only mapped
            // to TimedOut when the caller asked for it.
            _logger.LogWarning(
                "Supabase organization access check timed out or was cancelled for {Endpoint}.",
                endpoint);
            return new SupabaseOrganizationAccessResult { Status = SupabaseOrganizationAccessStatus.TimedOut };
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(
                ex,
                "Supabase organization access check could not reach {Endpoint}.",
                endpoint);
            return new SupabaseOrganizationAccessResult { Status = SupabaseOrganizationAccessStatus.ProviderUnavailable };
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(
                ex,
                "Supabase organization access check returned an invalid response for {Endpoint}.",
                endpoint);
            return new SupabaseOrganizationAccessResult { Status = SupabaseOrganizationAccessStatus.Failed };
        }
    }
    
    /// <summary>
    /// Polls the project's status every delayInSeconds until it is ready, has failed, or
    /// timeoutInSeconds has passed since the first poll. With the defaults 300 and 5 that is at
    /// most about 60 polls, plus request time. Errors from SendRequestAsync and a missing "status"
    /// property propagate out of the loop.
    /// </summary>
    public async Task<bool> WaitForProjectToBeReady(string projectRef, string userToken, int timeoutInSeconds = 300, int delayInSeconds = 5)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var startTime = DateTime.UtcNow;
        
        // Elapsed time is checked before each poll, so a poll that starts at 299 seconds still
        // runs; the final wait and request can push the total past the timeout.
        while ((DateTime.UtcNow - startTime).TotalSeconds < timeoutInSeconds)
        {
            var projectJson = await SendRequestAsync(HttpMethod.Get, $"/v1/projects/{projectRef}", null, userToken!);
            using var projectDoc = JsonDocument.Parse(projectJson);
            var root = projectDoc.RootElement;
            var status = root.GetProperty("status").GetString();
            
            // ACTIVE_UNHEALTHY also counts as ready, and the settle delay runs before returning in
            // both cases.
            if (status == "ACTIVE_HEALTHY" || status == "ACTIVE_UNHEALTHY")
            {
                await Task.Delay(HealthySettleDelay);
                return true;
            }
            
            // Only these three terminal failure statuses stop polling early; any other status,
            // such as one still starting, waits and polls again.
            if (status == "INIT_FAILED" || status == "RESTORE_FAILED" || status == "PAUSE_FAILED")
            {
                throw new Exception(string.Format(localizer.T(LocalStringKey.Supabase_ProjectInitFailedWithStatus), status));
            }
            
            await Task.Delay(TimeSpan.FromSeconds(delayInSeconds));
        }
        
        throw new TimeoutException(localizer.T(LocalStringKey.Supabase_ProjectReadyTimedOut));
    }
    
    /// <summary>
    /// Takes the database host from the first entry of the pooler config array; later entries are
    /// ignored.
    /// </summary>
    public async Task<string> GetDatabaseHostAsync(string projectId, string userToken)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var poolerJson = await SendRequestAsync(HttpMethod.Get, $"/v1/projects/{projectId}/config/database/pooler", null, userToken);
        using var poolerDoc = JsonDocument.Parse(poolerJson);
        var root = poolerDoc.RootElement;
        
        // An empty array, a non-array body, or a first entry without db_host all fall through to
        // the localized InvalidOperationException.
        if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
        {
            var firstPooler = root[0];
            if (firstPooler.TryGetProperty("db_host", out var dbHostProp))
            {
                return dbHostProp.GetString()!;
            }
        }
        
        throw new InvalidOperationException(localizer.T(LocalStringKey.Supabase_ParseDbHostFailed));
    }
    
    /// <summary>
    /// Sends a PATCH whose body is {"password": ...}, named after the parameter. It throws
    /// SupabaseManagementApiException on failure, logging only the endpoint and status so the
    /// password never reaches the log.
    /// </summary>
    public async Task UpdateDatabasePasswordAsync(string projectRef, string password, string userToken)
    {
        var endpoint = $"/v1/projects/{projectRef}/database/password";
        using var request = new HttpRequestMessage(HttpMethod.Patch, BaseUrl + endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { password }), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);

        var httpClient = _httpClientFactory.CreateClient();
        using var response = await httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning(
                "Supabase database password update failed for {Endpoint} with HTTP status {StatusCode}.",
                endpoint,
                (int)response.StatusCode);
            throw new SupabaseManagementApiException(endpoint, response.StatusCode);
        }
    }
    
    /// <summary>
    /// Never throws once the localizer exists: HTTP failures, malformed success bodies and network
    /// errors all come back as CreateProjectResponse with Success = false. HttpStatusCode is filled
    /// only for HTTP failures.
    /// </summary>
    public async Task<CreateProjectResponse> CreateProjectAsync(string projectName, string databasePassword, string organizationSlug, string region, string userToken)
    {
        var localizer = await _localizerFactory.CreateAsync();
        // The anonymous type's member names serialize unchanged, so they must already be the
        // snake_case field names the API expects.
        var payload = new { db_pass = databasePassword, name = projectName, organization_slug = organizationSlug, region };

        try
        {
            const string endpoint = "/v1/projects";
            using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + endpoint);
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);

            var httpClient = _httpClientFactory.CreateClient();
            using var response = await httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                // The raw error body is used only to choose a category and is not logged or
                // returned, so it cannot echo the submitted password.
                var failureCategory = ClassifyProjectCreationFailure(errorContent);
                _logger.LogWarning(
                    "Supabase project creation failed for {Endpoint} with HTTP status {StatusCode}. Category: {FailureCategory}.",
                    endpoint,
                    (int)response.StatusCode,
                    failureCategory ?? "Unclassified");
                var baseErrorMessage = new SupabaseManagementApiException(endpoint, response.StatusCode).Message;
                return new CreateProjectResponse 
                { 
                    Success = false,
                    HttpStatusCode = (int)response.StatusCode,
                    ErrorMessage = failureCategory is null ? baseErrorMessage : $"{baseErrorMessage} {failureCategory}"
                };
            }
            
            var contentString = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(contentString);
            
            var root = document.RootElement;
            // Prefers "ref" over "id". A success body lacking either identifier or the name raises
            // JsonException, which the catch below turns into a failed response.
            var projectId = TryGetString(root, "ref") ?? TryGetString(root, "id");
            var name = TryGetString(root, "name");
            
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(name))
            {
                throw new JsonException("Supabase project creation returned an unexpected response shape.");
            }
            
            return new CreateProjectResponse 
            { 
                Success = true, 
                ProjectId = projectId,
                ProjectName = name
            };
        }
        catch (Exception ex)
        {
            // This catch-all also covers network errors and cancellation, wrapping their message
            // in the localized create-failed template.
            return new CreateProjectResponse 
            { 
                Success = false, 
                ErrorMessage = string.Format(localizer.T(LocalStringKey.Supabase_CreateProjectFailed), ex.Message) 
            };
        }
    }

    /// <summary>
    /// Returns a property's value only if it is present and a JSON string. For example, {"id": 42}
    /// yields null for "id" rather than "42".
    /// </summary>
    private static string? TryGetString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var property) &&
               property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    /// <summary>
    /// Picks a readable reason by substring search on the lowercased body; the checks run in order
    /// and the first hit wins. A body mentioning both "region" and "password" is reported as a
    /// region problem, and any body containing "organization_id" is reported as an organization
    /// problem.
    /// </summary>
    private static string? ClassifyProjectCreationFailure(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
            return null;

        var lower = responseBody.ToLowerInvariant();

        if (lower.Contains("organization_slug") || lower.Contains("organization_id"))
            return "Supabase rejected the selected organization.";
        if (lower.Contains("region_selection") || lower.Contains("region"))
            return "Supabase rejected the selected project region.";
        if (lower.Contains("db_pass") || lower.Contains("password"))
            return "Supabase rejected the database password; generate a new strong password and retry.";
        // Requires both words, so a body with only "project" or only "name" does not match here.
        if (lower.Contains("project") && lower.Contains("name"))
            return "Supabase rejected the project name.";
        if (lower.Contains("billing") || lower.Contains("payment") || lower.Contains("plan"))
            return "Supabase rejected project creation because of the organization's billing or plan state.";

        return null;
    }

    /// <summary>
    /// Builds the organization list with Id set to the slug when present, otherwise the id,
    /// otherwise an empty string; an entry is added even when all of these are missing.
    /// </summary>
    public async Task<List<SupabaseOrganization>> ListOrganizationsAsync(string userToken)
    {
        var localizer = await _localizerFactory.CreateAsync();

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/v1/organizations");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);

            var httpClient = _httpClientFactory.CreateClient();
            using var response = await httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // Raised inside the try, but the first catch rethrows it unchanged, so callers can
                // still tell HTTP failures apart by type.
                throw new SupabaseManagementApiException("/v1/organizations", response.StatusCode);
            }

            var content = await response.Content.ReadAsStringAsync();
            var organizations = new List<SupabaseOrganization>();

            using var document = JsonDocument.Parse(content);
            foreach (var element in document.RootElement.EnumerateArray())
            {
                var organization = new SupabaseOrganization
                {
                    Id = TryGetString(element, "slug") ?? TryGetString(element, "id") ?? string.Empty,
                    Name = TryGetString(element, "name") ?? string.Empty
                };

                organizations.Add(organization);
            }

            return organizations;
        }
        catch (SupabaseManagementApiException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new Exception(string.Format(localizer.T(LocalStringKey.Supabase_ListOrganizationsFailed), ex.Message));
        }
    }

    /// <summary>
    /// Posts the new name and maps the response with the same slug-then-id rule as
    /// ListOrganizationsAsync; errors from SendRequestAsync propagate unchanged.
    /// </summary>
    public async Task<SupabaseOrganization> CreateOrganizationAsync(string orgName, string userToken)
    {
        var payload = new { name = orgName };
        var contentString = await SendRequestAsync(HttpMethod.Post, "/v1/organizations", payload, userToken);

        using var document = JsonDocument.Parse(contentString);
        var root = document.RootElement;

        return new SupabaseOrganization
        {
            Id = TryGetString(root, "slug") ?? TryGetString(root, "id") ?? string.Empty,
            Name = TryGetString(root, "name") ?? string.Empty
        };
    }
    
    
    /// <summary>
    /// Returns a usable secret key for the project, reusing one named StudioSecretKeyName if it
    /// exists and otherwise creating it. Both requests ask for revealed values.
    /// </summary>
    public async Task<string> EnsureSecretKeyAsync(
        string projectRef,
        string userToken)
    {
        // Production environments can already have a credential created for ZensaVex Studio
        // Reuse it and request the full value; Supabase masks existing secret values otherwise.
        var keysListJson = await SendRequestAsync(HttpMethod.Get, $"/v1/projects/{projectRef}/api-keys?reveal=true", null, userToken);
        if (!string.IsNullOrWhiteSpace(keysListJson))
        {
            using var existingDocument = JsonDocument.Parse(keysListJson);
            // A non-array body skips the search and goes straight to creating a key.
            if (existingDocument.RootElement.ValueKind == JsonValueKind.Array)
                foreach (var element in existingDocument.RootElement.EnumerateArray())
                {
                    var type = element.TryGetProperty("type", out var typeProperty)
                        && typeProperty.ValueKind == JsonValueKind.String
                        ? typeProperty.GetString()
                        : null;
                    var name = element.TryGetProperty("name", out var nameProperty)
                        && nameProperty.ValueKind == JsonValueKind.String
                        ? nameProperty.GetString()
                        : null;
                    // Type is matched case-insensitively but the name must equal
                    // StudioSecretKeyName exactly; every other key is skipped.
                    if (!string.Equals(type, "secret", StringComparison.OrdinalIgnoreCase)
                        || name != StudioSecretKeyName)
                        continue;

                    var existingKey = element.TryGetProperty("api_key", out var apiKeyProperty)
                        && apiKeyProperty.ValueKind == JsonValueKind.String
                        ? apiKeyProperty.GetString()
                        : null;
                    // The first matching key decides the outcome. If its value is masked or
                    // missing, the method throws instead of creating a second key with the same
                    // name.
                    if (IsUsableSecretKey(existingKey)) return existingKey!;
                    throw new InvalidOperationException("Supabase has a ZensaVex Studio secret key for this project but did not reveal it.");
                }
        }

        // Created only when no matching secret key was listed, with the same name and type the
        // search above looks for.
        var payload = new { name = StudioSecretKeyName, type = "secret", description = "Created by ZensaVex Studio for this app's server." };
        var secretKeyJson = await SendRequestAsync(HttpMethod.Post, $"/v1/projects/{projectRef}/api-keys?reveal=true", payload, userToken);

        using var secretDocument = JsonDocument.Parse(secretKeyJson);
        // The create response must be a JSON object with a string api_key; anything else ends in
        // the "did not return" exception.
        var secretKey = secretDocument.RootElement.ValueKind == JsonValueKind.Object
            && secretDocument.RootElement.TryGetProperty("api_key", out var secretKeyProperty)
            && secretKeyProperty.ValueKind == JsonValueKind.String
                ? secretKeyProperty.GetString()
                : null;

        if (!IsUsableSecretKey(secretKey))
            throw new InvalidOperationException("Supabase did not return a secret key.");

        return secretKey!;
    }
    
    /// <summary>
    /// Reads the project's anon, service_role and publishable keys plus the PostgREST JWT secret,
    /// making up to five attempts 500 ms apart while a new project's keys appear. SecretKey is
    /// always left empty here; EnsureSecretKeyAsync supplies it separately.
    /// </summary>
    public async Task<SupabaseKeysDto> GetApiKeysAsync(
        string projectRef,
        string userToken,
        bool ensurePublishableKey = false)
    { 
        var localizer = await _localizerFactory.CreateAsync();
        const int MaxApiKeyRetries = 5;
        
        for (int attempt = 1; attempt <= MaxApiKeyRetries; attempt++)
        {
            try
            {
                var keyListJson = await SendRequestAsync(
                    HttpMethod.Get,
                    $"/v1/projects/{projectRef}/api-keys?reveal=true",
                    null,
                    userToken
                );

                // Supabase API may return empty string or empty JSON array "[]" if the keys have not been created yet.
                if (string.IsNullOrWhiteSpace(keyListJson) ||
                    (keyListJson.Trim() == "[]" && !ensurePublishableKey))
                {
                    // This throw sits inside the try, so on the last attempt the catch filter
                    // below wraps it in the after-retries message.
                    if (attempt == MaxApiKeyRetries)
                        throw new Exception(localizer.T(LocalStringKey.Supabase_ApiKeysEmptyAfterRetries));
                }
                else
                {
                    string? anonKey = null;
                    string? serviceRoleKey = null;
                    string? publishableKey = null;
                    using var doc = JsonDocument.Parse(keyListJson);
                    var root = doc.RootElement;

                    // Every element must carry "api_key", or GetProperty throws and the attempt is
                    // retried. Later duplicates overwrite earlier ones, so for two "anon" entries
                    // the last one wins.
                    foreach (var element in root.EnumerateArray())
                    {
                        var name = element.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : null;
                        var type = element.TryGetProperty("type", out var typeProp) ? typeProp.GetString() : null;
                        var apiKeyProp = element.GetProperty("api_key");
                        var keyValue = apiKeyProp.GetString()!;

                        if (string.Equals(name, "anon", StringComparison.OrdinalIgnoreCase))
                            anonKey = keyValue;
                        else if (string.Equals(name, "service_role", StringComparison.OrdinalIgnoreCase))
                            serviceRoleKey = keyValue;
                        else if (
                            string.Equals(name, "publishable", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(type, "publishable", StringComparison.OrdinalIgnoreCase))
                            publishableKey = keyValue;
                    }
                    
                    if (ensurePublishableKey && string.IsNullOrWhiteSpace(publishableKey))
                    {
                        // Created without ?reveal=true; the returned api_key must still be a
                        // non-blank string or the attempt throws.
                        var publishableKeyPayload = new { name = "RIDE", type = "publishable" };
                        var createKeyJson = await SendRequestAsync(HttpMethod.Post,  $"/v1/projects/{projectRef}/api-keys",publishableKeyPayload, userToken);
                        
                        using var createdPublishableKeyDoc = JsonDocument.Parse(createKeyJson);
                        var createdPublishableKeyRoot = createdPublishableKeyDoc.RootElement;
                        var apiKey = createdPublishableKeyRoot.GetProperty("api_key");
                        publishableKey = apiKey.GetString();
                        
                        if (string.IsNullOrWhiteSpace(publishableKey))
                            throw new InvalidOperationException("Supabase did not return a publishable key.");
                    }
                    
                    // The JWT secret comes from the project's PostgREST config, not from the key
                    // list, and a missing "jwt_secret" throws and triggers a retry.
                    var jwtJson = await SendRequestAsync(HttpMethod.Get, $"/v1/projects/{projectRef}/postgrest", null, userToken);
                    using var jwtDoc = JsonDocument.Parse(jwtJson);
                    var jwtKey = jwtDoc.RootElement
                        .GetProperty("jwt_secret")
                        .GetString()!;

                    return new SupabaseKeysDto
                    {
                        PublishableKey = publishableKey ?? string.Empty,
                        SecretKey = string.Empty,
                        AnonKey = anonKey ?? string.Empty,
                        ServiceRoleKey = serviceRoleKey ?? string.Empty,
                        JwtKey = jwtKey
                    };
                }
            }
            catch (Exception ex) when (attempt == MaxApiKeyRetries)
            {
                throw new Exception(string.Format(localizer.T(LocalStringKey.Supabase_ApiKeysFailedAfterRetries), MaxApiKeyRetries, ex.Message), ex);
            }

            // Wait 500ms before trying again (since the keys of a new project take a moment to generate)
            await Task.Delay(500);
        }

        // The loop returns or throws by its last attempt, so this is reached only if
        // MaxApiKeyRetries were below 1.
        throw new Exception(localizer.T(LocalStringKey.Supabase_ApiKeysUnexpectedNoResult));
    }

    /// <summary>
    /// Accepts only a non-blank value with the "sb_secret_" prefix that has no middle dot (U+00B7)
    /// or '*', the characters a masked display contains.
    /// </summary>
    internal static bool IsUsableSecretKey(string? key)
    {
        return !string.IsNullOrWhiteSpace(key)
            && key.StartsWith("sb_secret_", StringComparison.Ordinal)
            && !key.Contains('\u00b7')
            && !key.Contains('*');
    }

    /// <summary>
    /// Configures the Supabase Auth service (GoTrue) site URL and redirect allow-list.
    ///
    /// <para>
    /// The caller is responsible for merging the desired entry into the EXISTING allow-list before
    /// calling this method (read current value → append new URL → PATCH full list). Pass the
    /// merged list as <paramref name="redirectUrls"/>.
    /// </para>
    /// </summary>
    /// <param name="projectRef">Supabase project reference (subdomain).</param>
    /// <param name="siteUrl">New SITE_URL value.</param>
    /// <param name="redirectUrls">Full desired ADDITIONAL_REDIRECT_URLS list (already merged with existing entries).</param>
    /// <param name="userToken">PAT with write access to the project config.</param>
    public async Task ConfigureAuthUrlsAsync(
        string projectRef,
        string siteUrl,
        IEnumerable<string> redirectUrls,
        string userToken)
    {
        // The allow-list is sent as one comma-joined string, for example ["a", "b"] becomes "a,b",
        // replacing the stored list entirely.
        var body = new
        {
            site_url = siteUrl,
            uri_allow_list = string.Join(",", redirectUrls)
        };

        var request = new HttpRequestMessage(HttpMethod.Patch, $"{BaseUrl}/v1/projects/{projectRef}/config/auth")
        {
            Content = JsonContent.Create(body)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);

        var httpClient = _httpClientFactory.CreateClient();
        var resp = await httpClient.SendAsync(request);
        var resultJson = await resp.Content.ReadAsStringAsync();
        // The error message carries both the numeric code and the enum name, for example "400
        // BadRequest".
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"Supabase auth config update failed ({(int)resp.StatusCode} {resp.StatusCode}).");
    }

    /// <summary>
    /// Returns the raw response body of the delete call; on failure it logs the endpoint and status
    /// and throws SupabaseManagementApiException.
    /// </summary>
    public async Task<string> DeleteProjectAsync(string projectRef, string userToken)
    {
        var endpoint = $"/v1/projects/{projectRef}";
        using var request = new HttpRequestMessage(HttpMethod.Delete, BaseUrl + endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);

        var httpClient = _httpClientFactory.CreateClient();
        using var response = await httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning(
                "Supabase project deletion failed for {Endpoint} with HTTP status {StatusCode}.",
                endpoint,
                (int)response.StatusCode);
            throw new SupabaseManagementApiException(endpoint, response.StatusCode);
        }
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Shared helper for the simpler calls. A null payload sends no body, as with GET; any
    /// non-success status throws a generic Exception formatted with the endpoint, status and error
    /// body. The success body is returned unparsed and may be empty.
    /// </summary>
    private async Task<string> SendRequestAsync(HttpMethod method, string endpoint, object? payload, string userToken)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var url = BaseUrl + endpoint;
        var request = new HttpRequestMessage(method, url);

        if (payload != null)
        {
            var jsonPayload = JsonSerializer.Serialize(payload);
            request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
        }

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);
        var httpClient = _httpClientFactory.CreateClient();
        var response = await httpClient.SendAsync(request);
        
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            // The error body is included in the message, so callers that surface this exception
            // show Supabase's own error text.
            throw new Exception(string.Format(localizer.T(LocalStringKey.Supabase_ApiCallFailed), endpoint, response.StatusCode, error));
        }

        return await response.Content.ReadAsStringAsync();
    }
}
