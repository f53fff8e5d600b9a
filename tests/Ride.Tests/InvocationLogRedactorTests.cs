/*
 * Pins down the expected behaviour of InvocationLogRedactor. The cases cover which key names count
 * as sensitive, which header values get masked, and how JSON text is scrubbed under sensitive
 * keys. They also cover how Scrub applies this to a log request, and how GetLoggingOptions masks
 * properties while reusing the host's serializer settings.
 */
using System.Text.Json;
using App.ServiceInvoker.Logging;
using Contracts.Domain.Logic;
using Contracts.Dto;

namespace Ride.Tests;

public class InvocationLogRedactorTests
{
    /// <summary>
    /// Matching is on the whole normalized name. Case, underscores and hyphens vary among the true
    /// cases, while names that only contain a sensitive word, such as secretId or password_url,
    /// stay false. A name made only of separators is false, and so is null.
    /// </summary>
    [Theory]
    [InlineData("password", true)]
    [InlineData("CLIENT_SECRET", true)]
    [InlineData("x-client-secret-hash", true)]
    [InlineData("service_role_key", true)] // [SensitiveData] ServiceRoleKey in Contracts.Dto
    [InlineData("anonKey", false)]
    [InlineData("secretId", false)]
    [InlineData("password_url", false)]
    [InlineData("secretName", false)]
    [InlineData("__", false)]
    [InlineData(null, false)]
    public void IsSensitiveKey_MatchesNormalizedNames(string? name, bool sensitive)
        => Assert.Equal(sensitive, InvocationLogRedactor.IsSensitiveKey(name));

    /// <summary>
    /// Credential headers are masked whatever their scheme, and other headers pass through. An
    /// empty credential value stays empty instead of becoming the marker.
    /// </summary>
    [Theory]
    [InlineData("Authorization", "Basic abc", "[redacted]")]
    [InlineData("cookie", "a=b", "[redacted]")]
    [InlineData("X-Token", "bearer abc", "[redacted]")]
    [InlineData("Accept", "application/json", "application/json")]
    [InlineData("Authorization", "", "")]
    public void RedactHeaderValue_HidesCredentials(string name, string value, string expected)
        => Assert.Equal(expected, InvocationLogRedactor.RedactHeaderValue(name, value));

    /// <summary>
    /// A null expected value means the input must come back unchanged. The cases are free text
    /// mentioning a key word, an empty value under a sensitive key, and JSON that does not parse.
    /// </summary>
    [Theory]
    [InlineData("""{"user":{"password":"p","tries":3},"items":[{"client_secret":"s","secretId":"id"}]}""",
        """{"user":{"password":"[redacted]","tries":3},"items":[{"client_secret":"[redacted]","secretId":"id"}]}""")]
    [InlineData("""{"note":"my password is x","password":""}""", null)]
    [InlineData("""{"password":"p" """, null)]
    public void ScrubJson_RedactsValuesUnderSensitiveKeysOnly(string json, string? expected)
        => Assert.Equal(expected ?? json, InvocationLogRedactor.ScrubJson(json));

    [Fact]
    public void Scrub_RedactsHeadersAndBothJsonCarriers()
    {
        var request = new LogInvocationRequestDto
        {
            RequestHeaders = new() { ["Authorization"] = "Bearer t", ["Accept"] = "*/*" },
            ParameterJson = """{"secret":"a"}""",
            ResponseBodyJson = """{"password":"b"}"""
        };

        InvocationLogRedactor.Scrub(request);

        Assert.Equal(["[redacted]", "*/*"], request.RequestHeaders.Values);
        Assert.Equal("""{"secret":"[redacted]"}|{"password":"[redacted]"}""", request.ParameterJson + "|" + request.ResponseBodyJson);
    }

    /// <summary>
    /// The properties cover masking by name (DbPassword, ClientSecret) and by the SensitiveData
    /// attribute. A null sensitive value is expected to stay null rather than become the marker.
    /// </summary>
    public sealed class Captured
    {
        public string UserName { get; set; } = "ana";
        public string DbPassword { get; set; } = "p";
        [SensitiveData] public string Pin { get; set; } = "1234";
        public string? ClientSecret { get; set; }
    }

    [Fact]
    public void GetLoggingOptions_RedactsSensitiveProperties_KeepingHostNamingAndOptions()
    {
        var host = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        var options = InvocationLogRedactor.GetLoggingOptions(host);

        Assert.Equal("""{"userName":"ana","dbPassword":"[redacted]","pin":"[redacted]","clientSecret":null}""",
            JsonSerializer.Serialize(new Captured(), options));
        // A second call with the same host options must return the same instance. The host's own
        // resolver must stay unset, so the host options are left untouched.
        Assert.Same(options, InvocationLogRedactor.GetLoggingOptions(host));
        Assert.Null(host.TypeInfoResolver);
    }
}
