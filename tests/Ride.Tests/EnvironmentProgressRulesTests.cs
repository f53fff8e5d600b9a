/*
 * Checks the progress rules in four ways. It streams CreateEnvironmentAsync through the shared
 * LocalStack and reads each progress item as JSON. It drives ProvisioningOperationRunner.RunAsync
 * directly with the local Provision iterator, which yields an in-progress item and then a success
 * or error item, and can call the runner's report callback in between. It feeds
 * DeploymentWaitBudget scripted status observations at minute offsets. It checks that progress DTO
 * clones do not share later edits. xUnit builds a new instance for each test, so the constructor
 * signs in before every test.
 */
using System.Text.Json.Nodes;
using App.Local.Utilities;
using Contracts.Dto.Environments;
using Ride.Tests.Support;

namespace Ride.Tests;

/// <summary>
/// The progress rules the environment jobs rest on: how engine progress is merged into the streamed progress of
/// CreateEnvironmentAsync, how ProvisioningOperationRunner folds a late worker failure into the last item and when
/// it releases, and how long a deployment is waited for (DeploymentWaitBudget).
/// </summary>
public class EnvironmentProgressRulesTests : IClassFixture<LocalStack>
{
    /// <summary>
    /// The hint the runner adds to a failure. The theory rows show the result is the message, a
    /// space and this hint; the message alone if it already ends with the hint; and the hint alone
    /// if the message is blank.
    /// </summary>
    private const string Hint = "Run recovery first.";
    private readonly LocalStack _stack;

    public EnvironmentProgressRulesTests(LocalStack stack)
    {
        _stack = stack;
        // Signs in with the kit's default credentials, so every test starts from the same sign-in
        // even after a test that signed in with other ones.
        EnvironmentKit.SignIn(stack);
    }

    [Fact]
    public async Task CreateEnvironmentAsync_WhenAnEngineFails_StreamsItsStepsAndEndsWithItsMessage_BeforeFinalizing()
    {
        // The environment record is dropped while its Supabase project stays, so making it again meets the old name.
        var project = await EnvironmentKit.ProjectWithEnvironmentAsync(_stack, "Merge Failure", "Azure");
        await ProjectHelpers.SetEnvironmentsAsync(_stack, project);

        // The stream is returned as a list of JSON progress items, in the order they were sent.
        var progress = await EnvironmentKit.StreamAsync(_stack, "CreateEnvironmentAsync", new { ProjectId = project["Id"], EnvironmentName = "Staging" });

        // Completion is signalled once: the last item is completed and failed, and no earlier item
        // is completed. The item's JSON is the assertion message, so a failure shows what was
        // received.
        var last = progress[^1];
        Assert.True(last["Completed"]!.GetValue<bool>() && !last["Success"]!.GetValue<bool>(), last.ToJsonString());
        Assert.All(progress.SkipLast(1), p => Assert.False(p["Completed"]!.GetValue<bool>()));
        Assert.Equal("Staging", last["EnvironmentName"]!.ToString());
        // The Supabase engine's step list replaced the Azure one, and its failure is the stream's message.
        var step = Assert.Single(last["Steps"]!.AsArray())!;
        Assert.Contains("Supabase rejected the project name.", last["ErrorMessage"]!.ToString());
        // The top-level message is the same text as the one step's message, so the step's failure
        // is lifted into the stream's result.
        Assert.Equal(last["ErrorMessage"]!.ToString(), step["ErrorMessage"]!.ToString());
        // The stored environment stays Provisioning with no publish profile id, which shows the
        // run stopped before finalizing.
        var environment = EnvironmentKit.Environment(await _stack.CloudStateAsync(), project, "Staging");
        Assert.Equal("Provisioning", environment["LifecycleState"]!.ToString());
        Assert.Null(environment["AzureAppServicePublishProfileId"]);
    }

    [Theory]
    [InlineData(true, false, "Timed out", Hint, "Timed out. Run recovery first.", false)]
    [InlineData(true, false, "Cold start (timed out)", Hint, "Cold start (timed out). Run recovery first.", false)]
    [InlineData(true, false, "Worker said \"stopped.\"", Hint, "Worker said \"stopped.\" Run recovery first.", false)]
    [InlineData(true, false, "Stopped. Run recovery first.", Hint, "Stopped. Run recovery first.", false)]
    [InlineData(true, false, "  ", Hint, Hint, false)]
    [InlineData(true, false, "Timed out", null, "Timed out", false)]
    [InlineData(false, false, "Timed out", Hint, "Timed out", true)]
    [InlineData(true, true, null, Hint, null, true)]
    public async Task ProvisioningOperationRunner_AddsTheHintToAFailureAfterAWorkerReport_AndReleasesOnlyWithoutOne(
        bool workerFailed, bool success, string? message, string? hint, string? expected, bool released)
    {
        // Counts calls of the release callback, which the runner gets as its second argument.
        var releases = 0;

        // RunAsync gets the provisioning function (given a report callback), the release function
        // and the hint. Row one: the worker reports, then the run fails with "Timed out", so the
        // last message becomes "Timed out. Run recovery first." and nothing is released. Without a
        // report, or when the run succeeds, release runs once.
        var items = await Collect(ProvisioningOperationRunner.RunAsync(
            report => Provision(report, workerFailed, success, message),
            () => { releases++; return Task.CompletedTask; },
            hint));

        // Exactly two items must come out: the in-progress one with no message, then the final one
        // with the expected message.
        Assert.Equal([null, expected], items.Select(i => i.ErrorMessage));
        Assert.Equal(released ? 1 : 0, releases);
    }

    [Fact]
    public async Task ProvisioningOperationRunner_ReleasesWhenTheCallerStopsReading()
    {
        var releases = 0;
        // Breaking after the first item disposes the enumerator while Provision is unfinished. The
        // runner must still release exactly once.
        await foreach (var _ in ProvisioningOperationRunner.RunAsync(
            report => Provision(report, false, true, null), () => { releases++; return Task.CompletedTask; }, Hint))
            break;

        Assert.Equal(1, releases);
    }

    [Theory]
    [InlineData("", 30, false, false)]
    [InlineData("", 31, false, true)]
    [InlineData("queued@0", 15, true, false)]
    [InlineData("queued@0", 15.5, true, true)]
    [InlineData(" Waiting @0; @10", 16, true, true)]
    [InlineData("queued@0;in_progress@10", 39, false, false)]
    [InlineData("in_progress@0;in_progress@20", 31, false, true)]
    [InlineData("pending@0;running@5;blocked@20", 34, true, false)]
    public void DeploymentWaitBudget_TimesTheQueueAndTheRunEachFromWhenItWasFirstSeen(
        string observed, double minutes, bool queued, bool expired)
    {
        // A fixed UTC start, so each observation and each check is a plain offset in minutes.
        var start = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var budget = new DeploymentWaitBudget(start);

        // Each entry is "status@minutes", separated by ';'. An empty string gives no entries. The
        // status text is passed untrimmed, so " Waiting " and " " reach Observe as they are.
        foreach (var status in observed.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split('@')))
            budget.Observe(status[0], start.AddMinutes(double.Parse(status[1])));

        // Traced rows: with nothing observed, 30 minutes has not expired and 31 has. After
        // "queued@0", 15 has not and 15.5 has. After in_progress at 0 and again at 20, 31 has
        // expired, so the run is timed from 0. After queued at 0 and in_progress at 10, 39 has
        // not.
        Assert.Equal((queued, expired), (budget.IsQueued, budget.HasExpired(start.AddMinutes(minutes))));
    }

    [Fact]
    public void ProgressClones_AreSnapshots_ThatLaterStepChangesDoNotReach()
    {
        var step = new EnvironmentOperationStepDto { StepName = "Deploying" };
        var progress = new EnvironmentOperationProgressDto { EnvironmentName = "Staging", Steps = [step] };

        // Both copies are taken before the step and the list are changed below.
        var sent = progress.Clone();
        var failed = progress.CloneWithFatalError("Lost");
        step.IsCompleted = true;
        step.ErrorMessage = "Later";
        progress.Steps.Add(new EnvironmentOperationStepDto { StepName = "Next" });

        // The plain clone keeps the step as it was: one step, not completed, no message. A shared
        // step object or list would fail this.
        Assert.Equal(("Deploying", false, null), (Assert.Single(sent.Steps).StepName, sent.Steps[0].IsCompleted, sent.Steps[0].ErrorMessage));
        Assert.Single(failed.Steps);
        // The fatal clone is completed, unsuccessful and carries "Lost", and making it does not
        // mark the original completed.
        Assert.Equal((true, false, "Lost"), (failed.Completed, failed.Success, failed.ErrorMessage));
        Assert.False(progress.Completed);
    }

    /// <summary>
    /// Stands in for provisioning work: one in-progress item, then a success or error item. The
    /// report callback is called before the final item, so the runner has seen the worker report
    /// when the failure arrives.
    /// </summary>
    private static async IAsyncEnumerable<EnvironmentOperationProgressDto> Provision(Action report, bool workerFailed, bool success, string? message)
    {
        var progress = new EnvironmentOperationProgressDto { EnvironmentName = "Staging" };
        yield return progress.WithProgress();
        // Makes the rest of the iterator run as an asynchronous continuation, not synchronously
        // inside the first MoveNextAsync.
        await Task.Yield();
        if (workerFailed) report();
        yield return success ? progress.WithSuccess() : progress.WithError(message);
    }

    /// <summary>
    /// Reads the sequence to its end, so the runner's end-of-run handling, including any release,
    /// has run before the caller asserts.
    /// </summary>
    private static async Task<List<EnvironmentOperationProgressDto>> Collect(IAsyncEnumerable<EnvironmentOperationProgressDto> items)
    {
        var list = new List<EnvironmentOperationProgressDto>();
        await foreach (var item in items) list.Add(item);
        return list;
    }
}
