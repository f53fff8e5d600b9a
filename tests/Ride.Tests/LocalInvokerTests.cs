using System.Net;
using Ride.Tests.Support;

namespace Ride.Tests;

public class LocalInvokerTests : IClassFixture<LocalStack>
{
    private readonly LocalStack _stack;

    public LocalInvokerTests(LocalStack stack) => _stack = stack;

    [Fact]
    public async Task Invoke_ReturnsResultAndForwardsRedactedLogToCloud()
    {
        var status = await _stack.InvokeJsonAsync("AppRunManager", "GetLatestStatusAsync");
        Assert.Equal("Unset", status["Overall"]!.ToString());

        var invocations = (await _stack.CloudStateAsync())["Invocations"]!.AsArray();
        var logged = invocations.Last()!;
        Assert.Equal("GetLatestStatusAsync", logged["MethodName"]!.ToString());
        Assert.Equal("[redacted]", logged["RequestHeaders"]!["Authorization"]!.ToString());
    }
}
