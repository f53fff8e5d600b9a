using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker;
using App.ServiceInvoker.Logging;
using Contracts.Domain;
using Contracts.Dto;
using Microsoft.Extensions.Logging;

namespace App.Local.Accessors;

public class CloudServiceAccessor
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly LocalAppConfiguration _localAppConfiguration;
    private readonly TokenStoreService _tokenStoreService;
    private readonly ILogger<CloudServiceAccessor> _logger;
    private readonly LocalizerFactory _localizerFactory;

    /// <summary>
    /// Shared, so enums serialize and deserialize as their names in both directions, matching the
    /// cloud.
    /// </summary>
    private static readonly JsonSerializerOptions _json = CreateJsonOptions();

    private static JsonSerializerOptions CreateJsonOptions()
    {
        var opts = new JsonSerializerOptions();
        opts.Converters.Add(new JsonStringEnumConverter());
        return opts;
    }

    public CloudServiceAccessor(
        IHttpClientFactory httpClientFactory,
        LocalAppConfiguration localAppConfiguration,
        TokenStoreService tokenStoreService,
        ILogger<CloudServiceAccessor> logger,
        LocalizerFactory localizerFactory)
    {
        _httpClientFactory = httpClientFactory;
        _localAppConfiguration = localAppConfiguration;
        _tokenStoreService = tokenStoreService;
        _logger = logger;
        _localizerFactory = localizerFactory;
    }

    /// <summary>
    /// Call a cloud manager method. <paramref name="skipLogging"/> is forwarded to the cloud as an
    /// <c>X-RIDE-LOG-SKIP</c> header so the invocation log middleware skips logging the request and
    /// response for that call (used for auth bootstrap, e.g. ProvisionInstanceAsync after RefreshDataAsync).
    /// </summary>
    /// <remarks>
    /// <para>
    /// Non-success HTTP responses from the cloud ApiService are raw text, not <see cref="ServiceInvocationResultDto"/>.
    /// The cloud registers an exception filter for <see cref="UserFacingException"/>: it returns
    /// <c>409</c> with body <c>ERROR: &lt;message&gt;</c> (Content-Type <c>text/plain</c>). This accessor
    /// detects that shape and rethrows <see cref="UserFacingException"/> so the local middleware can return
    /// <c>errors.general</c> without treating it as an unhandled server bug. Other failures
    /// still become <see cref="ApplicationException"/> / <c>errors.unknown</c> downstream.
    /// </para>
    /// <para>
    /// When the invocation is marked <paramref name="skipLogging"/>, request/response bodies are redacted
    /// before they are logged at Error level (credentials may be present).
    /// </para>
    /// </remarks>
    public async Task<T> InvokeCloudMethodAsync<T>(
        string managerName,
        string methodName,
        object requestPayload,
        bool longRunning = false,
        bool skipLogging = false,
        bool considerResponseIsEmptyAnError = true)
    {
        var localizer = await _localizerFactory.CreateAsync();
        // A step carrying a ProvisioningOperationId is streaming its own progress into the live
        // provisioning console, so the repeated poll-on-save RefreshDataAsync calls must stay out of
        // the invocation log (which would otherwise drown the real ProvisionWebApp* entries).
        skipLogging = skipLogging || requestPayload is ProjectFullDto { ProvisioningOperationId: not null };

        var authToken = _tokenStoreService.Token;
        // Without a token the call fails before any HTTP request is sent, so the cloud never sees
        // an unauthenticated invoke.
        if (string.IsNullOrWhiteSpace(authToken))
        {
            _logger.LogWarning("[CloudServiceAccessor] Auth token is not available for manager: {Manager}, method: {Method}",
                managerName, methodName);
            throw new ApplicationException(localizer.T(LocalStringKey.Cloud_AuthTokenNotAvailable));
        }

        var invokeUrl = _localAppConfiguration.CloudApiUrl + "/api/invoke";

        var serviceRequest = new ServiceInvocationRequestDto
        {
            ManagerName = managerName,
            MethodName = methodName,
            Parameters = new[] { requestPayload }
        };

        var requestJson = JsonSerializer.Serialize(serviceRequest, _json);
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, invokeUrl)
        {
            Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
        };
        httpRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken);
        if (skipLogging)
        {
            httpRequest.Headers.Add("X-RIDE-LOG-SKIP", "true");
        }

        // "LongRunning" must be a named client registered at startup; it is expected to allow a
        // longer timeout than the default client.
        var httpClient = longRunning
            ? _httpClientFactory.CreateClient("LongRunning")
            : _httpClientFactory.CreateClient();

        var response = await httpClient.SendAsync(httpRequest);

        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync();
            // The error body is read before the status is classified, because a 409 only counts as
            // a readable refusal once its text shape is confirmed.
            if (TryReadUserFacingRefusal(response.StatusCode, errorContent, out var refusalMessage))
            {
                _logger.LogInformation(
                    "[CloudServiceAccessor] Cloud method refused: Manager={Manager}, Method={Method}, Message={Message}",
                    managerName, methodName, refusalMessage);
                throw new UserFacingException(refusalMessage);
            }

            // Redaction covers both request and response because a skipped call may carry
            // credentials in either direction. Otherwise the request is serialized again with the
            // logging options and scrubbed, rather than reusing requestJson.
            var requestForLog = skipLogging
                ? "[redacted]"
                : InvocationLogRedactor.ScrubJson(JsonSerializer.Serialize(serviceRequest, InvocationLogRedactor.GetLoggingOptions(_json)));
            var responseForLog = skipLogging ? "[redacted]" : InvocationLogRedactor.ScrubJson(errorContent);
            _logger.LogError(
                "[CloudServiceAccessor] Cloud method failed: Manager={Manager}, Method={Method}, StatusCode={StatusCode}, RequestJson={RequestJson}, Response={Response}",
                managerName, methodName, response.StatusCode, requestForLog, responseForLog);
            throw new ApplicationException(localizer.T(LocalStringKey.Cloud_InvokeFailed));
        }

        var content = await response.Content.ReadAsStringAsync();
        T result;
        try
        {
            result = JsonSerializer.Deserialize<T>(content, _json);
        }
        catch (JsonException) when (skipLogging)
        {
            throw new ApplicationException(localizer.T(LocalStringKey.Cloud_ResponseParseFailed));
        }

        // A body of the literal JSON null deserializes to null without throwing, so it is treated
        // as a parse failure rather than returned to the caller.
        if (result == null && considerResponseIsEmptyAnError)
        {
            _logger.LogError("[CloudServiceAccessor] Could not parse cloud API response: Manager={Manager}, Method={Method}, RawJson={Json}",
                managerName, methodName, skipLogging ? "[redacted]" : content);
            throw new ApplicationException(localizer.T(LocalStringKey.Cloud_ResponseParseFailed));
        }

        return result;
    }

    private static bool TryReadUserFacingRefusal(
        System.Net.HttpStatusCode statusCode,
        string body,
        out string message)
    {
        message = string.Empty;
        // Only 409 Conflict can carry a refusal; any other status, even with an "ERROR:" body, is
        // a plain failure.
        if (statusCode != System.Net.HttpStatusCode.Conflict)
        {
            return false;
        }

        var t = body.Trim();
        const string prefix = "ERROR:";
        if (!t.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Only the text after "ERROR:" is kept, trimmed. For example "ERROR:  Name taken " yields
        // "Name taken". An empty remainder is not treated as a refusal, so the call falls through
        // to the generic failure path.
        message = t[prefix.Length..].Trim();
        return message.Length > 0;
    }
}
