/*
 * Drives the local app's invoke endpoint over HTTP through the shared LocalStack fixture. It
 * checks whether a log reached the cloud side by reading that side's recorded invocation list.
 * SendAsync builds each raw request, LoggedCountAsync counts recorded invocations, and ForgedToken
 * makes a token the cloud does not accept. The skip and refusal tests compare counts taken before
 * and after a call, so they depend on the fixture's shared state not changing in between.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Ride.Tests.Support;

namespace Ride.Tests;

/// <summary>
/// POST /api/invoke on App.Local: binding by position, who may call what, stream errors, and the invocation log
/// that goes through LocalInsightsManager to the cloud's InsightsManager.LogInvocation.
/// </summary>
public class LocalInvokerTests : IClassFixture<LocalStack>
{
    private readonly LocalStack _stack;

    public LocalInvokerTests(LocalStack stack) => _stack = stack;

    [Fact]
    public async Task Invoke_ReturnsResultAndForwardsRedactedLogToCloud()
    {
        // InvokeJsonAsync sends the fixture's token, so this call is logged and is expected to be
        // the last recorded invocation.
        var status = await _stack.InvokeJsonAsync("AppRunManager", "GetLatestStatusAsync");
        Assert.Equal("Unset", status["Overall"]!.ToString());

        var invocations = (await _stack.CloudStateAsync())["Invocations"]!.AsArray();
        var logged = invocations.Last()!;
        Assert.Equal("GetLatestStatusAsync", logged["MethodName"]!.ToString());
        // The forwarded log must carry the Authorization header with its value already masked.
        Assert.Equal("[redacted]", logged["RequestHeaders"]!["Authorization"]!.ToString());
    }

    [Theory]
    [InlineData("AppRunManager", "GetStatusAsync", "[]")]                  // a parameter missing
    [InlineData("AppRunManager", "GetLatestStatusAsync", "[1]")]           // one too many
    [InlineData("AppRunManager", "GetStatusAsync", "[\"x\"]")]             // not the parameter's type
    [InlineData("AppRunManager", "NoSuchMethod", "[]")]                    // unknown
    [InlineData("LocalInsightsManager", "LogInvocation", "[{}]")]          // [InternalOnly]
    public async Task Invoke_BadBindingOrUnreachableMethod_Is400WithoutEchoingNames(string manager, string method, string parameters)
    {
        // Every bad case must get the same generic detail. The body must not contain the requested
        // method name, whether that method exists or not.
        using var response = await SendAsync(_stack.Token, manager, method, parameters);
        var body = await response.Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("The invocation request is invalid.", JsonNode.Parse(body)!["detail"]!.ToString());
        Assert.DoesNotContain(method, body);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not-a-token")]
    public async Task RequireAuthenticatedMethod_WithoutAUser_Is401(string? token)
    {
        // A method that requires a user answers 401 with an empty body, both when no token is sent
        // and when the token cannot be read.
        using var response = await SendAsync(token, "LocalTaskManager", "BeginTaskCompletionReview", "[{}]");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Empty(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Stream_FailingBeforeItsFirstItem_IsOneErrorLine()
    {
        // ClientRunId is not a valid UUID, so binding fails before the stream yields anything. The
        // expected reply is therefore a 400 with one plain-text error line instead of a stream.
        using var response = await SendAsync(_stack.Token, "AppRunManager", "RunAndStreamStatusAsync",
            """[{"ProjectName":"any","ClientRunId":"not-a-uuid"}]""");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("text/plain", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("ERROR: The invocation request is invalid.\n", await response.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData(true, "AppRunManager", "GetLatestStatusAsync", "[]")]      // X-RIDE-LOG-SKIP: true
    [InlineData(false, "LocalIdeationManager", "WorkspaceAsync", "[\"x\"]")] // [SkipInvocationLogging]
    public async Task Invoke_SkipsTheLog_ForTheHeaderAndTheAttribute(bool header, string manager, string method, string parameters)
    {
        var before = await LoggedCountAsync();

        using var response = await SendAsync(_stack.Token, manager, method, parameters, header);
        // Reading the body to its end makes the call complete before the count is taken again.
        await response.Content.ReadAsStringAsync();

        Assert.Equal(before, await LoggedCountAsync());
    }

    [Theory]
    [InlineData(false)] // no token to forward the log with
    [InlineData(true)]  // a token the cloud did not issue: it refuses the log
    public async Task LogTheCloudRefuses_IsSkippedAndTheCallSucceeds(bool forged)
    {
        var before = await LoggedCountAsync();

        // With no token there is nothing to forward the log with, and a forged token is refused by
        // the cloud. Either way the call must still answer 200 with a result, and the log count
        // must not move.
        using var response = await SendAsync(forged ? ForgedToken() : null, "AppRunManager", "GetLatestStatusAsync", "[]");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.NotNull(JsonNode.Parse(await response.Content.ReadAsStringAsync())!["Overall"]);
        Assert.Equal(before, await LoggedCountAsync());
    }

    /// <summary>
    /// The JSON is built by interpolation, so parameters goes in as raw JSON text and manager and
    /// method must not need escaping.
    /// </summary>
    private Task<HttpResponseMessage> SendAsync(string? token, string manager, string method, string parameters, bool skipLog = false)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _stack.LocalUrl + "/api/invoke")
        {
            Content = new StringContent($$"""{"ManagerName":"{{manager}}","MethodName":"{{method}}","Parameters":{{parameters}}}""",
                Encoding.UTF8, "application/json"),
        };
        if (token is not null)
            request.Headers.Authorization = new("Bearer", token);
        if (skipLog)
            request.Headers.Add("X-RIDE-LOG-SKIP", "true");
        return _stack.Http.SendAsync(request);
    }

    private async Task<int> LoggedCountAsync() => (await _stack.CloudStateAsync())["Invocations"]!.AsArray().Count;

    /// <summary>A well-formed token for the seeded user, signed with a key the cloud stand-in does not have.</summary>
    private static string ForgedToken()
    {
        // Encodes one segment as base64url without padding, the form JWT segments use.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        // The header and claims are well formed, name the fixture's user and expire an hour ahead.
        // Only the signature segment, which is plain encoded text, makes the token invalid.
        return Part("""{"alg":"HS256","typ":"JWT"}""") + "." +
               Part($$"""{"sub":"{{LocalStack.UserId}}","email":"{{LocalStack.UserEmail}}","exp":{{exp}}}""") + "." +
               Part("not-the-stand-in's-signature");
    }
}
