using System.Text.Json.Nodes;
using Ride.Tests.Support;

namespace Ride.Tests;

/// <summary>
/// The rules the migration ladder rests on (LocalMigrationManager.CheckAndApplyMigrationsAsync): steps run in order
/// from the stored version, the version is recorded per step, the first failing step stops the ladder, step 29 is
/// skipped for projects already on updates and waits while an environment is changing.
/// </summary>
public class ProjectRulesTests : IClassFixture<LocalStack>
{
    private const string Pin = "MigratePinEnvironmentSubscriptionCardsAsync";
    private readonly LocalStack _stack;

    public ProjectRulesTests(LocalStack stack) => _stack = stack;

    [Theory]
    // From 26: 27, 28 and the switch at 29 run in order (26 itself has no work), then 30 records the version.
    [InlineData(26, false, null, false, Pin + ",MigrateAddApiHealthEndpointV27Async,MigrateConfigureForwardedHeadersV28Async,MigrateSwitchToUpdatesV29Async", 30, null, false)]
    // A project already on updates skips the switch.
    [InlineData(28, true, null, false, Pin, 30, null, false)]
    // An environment still being made holds the switch back: not a failure, the version stays.
    [InlineData(28, false, "Provisioning", false, Pin, 28, null, true)]
    // Up to date: nothing runs past the pinning.
    [InlineData(30, false, null, false, Pin, 30, null, false)]
    // Newer than this build: nothing runs at all.
    [InlineData(31, false, null, false, "", 31, null, false)]
    // Step 6 finds App.Api without its project file: the ladder stops there and 5 stays recorded.
    [InlineData(5, false, null, true, Pin, 5, 6, false)]
    // Step 2 needs the environment's Supabase keys, which it can't get without a Supabase token: it stops there,
    // after step 1 wrote the project's values (VITE_API_URL twice, from .env and as a constant).
    [InlineData(0, false, "Ready", false, Pin + ",UpdateDeployYmlAsync", 1, 2, false)]
    public async Task CheckAndApplyMigrationsAsync_RunsTheStepsInOrderAndStopsWhereTheyStop(
        int start, bool versionFlow, string? environmentState, bool removeApiProject, string applied, int version, int? failed, bool pending)
    {
        var (project, root) = await ProjectHelpers.CreateAsync(_stack, $"Ladder {start} {Guid.NewGuid().ToString("N")[..6]}", versionFlow: versionFlow);
        if (environmentState is not null)
            await ProjectHelpers.SetEnvironmentsAsync(_stack, project, new JsonObject
            {
                ["Name"] = "Test", ["Role"] = "Development", ["LifecycleState"] = environmentState, ["SupabaseProjectRef"] = "ref-test",
            });
        if (removeApiProject)
            File.Delete(Path.Combine(root, "Services", "App.Api", "App.Api.csproj"));
        await ProjectHelpers.CloudAsync(_stack, "MigrationManager", "UpdateProjectVersionAsync", new { ProjectId = project["Id"], NewVersion = start });

        var result = await _stack.InvokeJsonAsync("LocalMigrationManager", "CheckAndApplyMigrationsAsync", new { ProjectId = project["Id"] });

        var stored = await ProjectHelpers.StoredAsync(_stack, project);
        Assert.Equal(applied, string.Join(',', stored["AppliedMigrations"]!.AsArray().Select(a => a!.ToString())));
        Assert.Equal(version, stored["MigrationVersion"]!.GetValue<int>());
        Assert.Equal(failed, result["FailedMigrationVersion"]?.GetValue<int>());
        Assert.Equal(pending, result["SwitchToUpdatesPending"]!.GetValue<bool>());
        Assert.Equal(start > 30, result["RequiresAppUpdate"]!.GetValue<bool>());
        Assert.Equal(start < 30 && version > start, result["MigrationsApplied"]!.GetValue<bool>());
        Assert.DoesNotContain("unexpected", result["Message"]!.ToString());
    }
}
