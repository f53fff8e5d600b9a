/*
 * Drives the task jobs end to end through the shared TaskProject fixture, which xUnit creates once
 * for the whole class. Each case looks up a task id by its name, runs WorkAsync or CompleteAsync,
 * and checks the JSON reply against the cloud task record, the local checkout and the remote. Each
 * case uses its own task, so state one case leaves in the cloud record or in git does not change
 * what another case checks.
 */
using System.Text.RegularExpressions;
using Ride.Tests.Support;

namespace Ride.Tests;

/// <summary>
/// The rules the task jobs rest on, through /api/invoke: how a task's branch is named and which left-behind branch a
/// start takes, how a task branch that moved on both sides is reopened, what counts as a configuration-only task, and
/// a failed typecheck or build.
/// </summary>
public class TaskRulesTests(TaskProject project) : IClassFixture<TaskProject>
{
    /// <summary>
    /// Finds the id by reverse lookup on the task name; First throws if no task has that name.
    /// </summary>
    private static string Id(string name) => TaskProject.Tasks.First(t => t.Value == name).Key;

    [Theory]
    [InlineData("Add a greeting banner!", "add-a-greeting-banner")]
    [InlineData("日本語のタスク", "task")]
    [InlineData("Let people export every list they keep to a spreadsheet file", "let-people-export-every-list-they-keep-t")]
    public async Task NewTaskBranch_IsNamedFromTheTaskNameIdAndStartTime(string name, string slug)
    {
        var taskId = Id(name);
        // Uses the same fixed 14-digit format as the branch stamp, so an ordinal string comparison
        // orders them by time.
        var before = DateTime.UtcNow.ToString("yyyyMMddHHmmss");

        var result = await project.WorkAsync(taskId);

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        var branch = (await project.CloudTaskAsync(taskId))["BranchName"]!.ToString();
        // Expected shape is slug, the first 12 characters of the id without dashes, and a 14-digit
        // stamp; the doubled braces yield {14}. The non-Latin name falls back to "task", and the
        // long name is cut to 40 characters, ending in "keep-t".
        var match = Regex.Match(branch, $"^{slug}-{taskId.Replace("-", "")[..12]}-(\\d{{14}})$");
        Assert.True(match.Success, branch);
        Assert.True(string.CompareOrdinal(match.Groups[1].Value, before) >= 0, branch);
        // The new branch must also exist on the remote.
        Assert.NotEmpty(project.RemoteGit($"rev-parse {branch}"));
    }

    [Theory]
    [InlineData("Pick up an interrupted start", "own", true)]
    [InlineData("Legacy branch untouched", "legacy", true)]
    [InlineData("Legacy branch worked on", "legacy", false)]
    public async Task StartingATask_TakesTheBranchAnEarlierStartLeftOnlyIfNothingWasBuiltOnIt(string name, string naming, bool taken)
    {
        var taskId = Id(name);
        project.Git("checkout -q main");
        project.Git("fetch -q origin");
        // Stamping one minute ahead keeps the left branch's name different from one a fresh start
        // makes now, so the not-taken case can tell them apart.
        var stamp = DateTime.UtcNow.AddMinutes(1).ToString("yyyyMMddHHmmss");
        // "Legacy branch untouched" becomes "legacy-branch-untouched"; the legacy form appends the
        // stamp with no separator and no id.
        var slug = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-");
        var left = naming == "own" ? $"{slug}-{taskId.Replace("-", "")[..12]}-{stamp}" : slug + stamp;
        // Made from origin/main, so the branch starts with no commits of its own.
        project.Git($"branch {left} origin/main");
        // A commit on the left branch counts as work built on it, so the start must make a new
        // branch instead.
        if (!taken)
        {
            project.Git($"checkout -q {left}");
            project.WriteFile("NOTES.md", "started\n");
            project.Git("add NOTES.md");
            // The identity is passed with -c so the commit needs no git config on the machine.
            project.Git("-c user.name=Ada -c user.email=ada@example.test commit -qm notes");
            project.Git("checkout -q main");
        }

        var result = await project.WorkAsync(taskId);

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        var branch = (await project.CloudTaskAsync(taskId))["BranchName"]!.ToString();
        Assert.Equal(taken, branch == left);
        // Starting a task also checks out its branch.
        Assert.Equal(branch, project.Git("branch --show-current"));
    }

    [Theory]
    [InlineData("Diverged without conflict", false)]
    [InlineData("Diverged with conflict", true)]
    public async Task ReopeningATaskBranchThatMovedOnBothSides_MergesOrReportsTheConflict(string name, bool conflicting)
    {
        var taskId = Id(name);
        var first = await project.WorkAsync(taskId);
        Assert.True(first["Success"]!.GetValue<bool>(), first.ToJsonString());
        var branch = (await project.CloudTaskAsync(taskId))["BranchName"]!.ToString();
        // Writes mine.txt locally while another user pushes to the same branch, either the same
        // file (conflict) or a different one.
        project.WriteFile("mine.txt", "mine\n");
        await project.PushAsOtherAsync(branch, conflicting ? "mine.txt" : "theirs.txt", "theirs\n");
        try
        {
            var again = await project.WorkAsync(taskId);

            Assert.Equal(!conflicting, again["Success"]!.GetValue<bool>());
            if (conflicting)
            {
                Assert.Equal("mine.txt", Assert.Single(again["GitOperation"]!["Conflict"]!["Files"]!.AsArray())!["Path"]!.ToString());
                Assert.Contains(await project.ThreadMessagesAsync(first["ThreadId"]!.ToString()), m => m.Contains("git conflicts") && m.Contains("mine.txt"));
            }
            else
            {
                Assert.Equal("mine\n", project.ReadFile("mine.txt"));
                Assert.Equal("theirs\n", project.ReadFile("theirs.txt"));
                // After the merge, HEAD holds every commit of the remote branch.
                Assert.Equal("0", project.Git($"rev-list --count HEAD..origin/{branch}"));
            }
        }
        finally
        {
            // Aborts the merge a conflict leaves in progress, so later cases do not find the
            // shared repository mid-merge.
            if (conflicting) project.Git("merge --abort");
        }
    }

    [Theory]
    [InlineData(TaskProject.ConfigOnlyTaskId, true)]
    [InlineData("b527ec8d-16c3-4e45-8cd1-c36e8fa04b12", false)] // "Nothing changed"
    public async Task ATaskThatChangedOnlyItsConfiguration_IsCompletedWithoutAMerge(string taskId, bool hasConfigDiffs)
    {
        Assert.True((await project.WorkAsync(taskId))["Success"]!.GetValue<bool>());
        var mainBefore = project.RemoteGit("rev-parse main");

        var result = await project.CompleteAsync(taskId);

        Assert.Equal(hasConfigDiffs, result["Success"]!.GetValue<bool>());
        Assert.Equal(hasConfigDiffs ? "Complete" : "InProgress", (await project.CloudTaskAsync(taskId))["Status"]!.ToString());
        // In both cases main on the remote stays put, so completion merges nothing.
        Assert.Equal(mainBefore, project.RemoteGit("rev-parse main"));
        if (hasConfigDiffs)
            Assert.Contains("VITE_GREETING=hello", project.ReadFile(Path.Combine("react-app", ".env")));
        else
            Assert.Equal("There are no changes to complete.", result["Message"]!.ToString());
    }

    [Theory]
    [InlineData("Frontend breaks", "react-app/src/broken.ts", "export const count: number = 'none';\n", "FrontendBuild", "TS2322")]
    [InlineData("Backend breaks", "Services/App.Api/Broken.cs", "public class Broken { int Count => \"none\"; }\n", "BackendBuild", "CS0029")]
    public async Task AFailedTypecheckOrBuild_KeepsTheTaskOpenAndReportsTheErrors(string name, string file, string content, string side, string code)
    {
        var taskId = Id(name);
        Assert.True((await project.WorkAsync(taskId))["Success"]!.GetValue<bool>());
        // Written after the start, so completion has to typecheck or build the broken file; each
        // file assigns a string where a number is declared.
        project.WriteFile(file, content);
        var mainBefore = project.RemoteGit("rev-parse main");

        var result = await project.CompleteAsync(taskId);

        Assert.False(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        Assert.False(result[side]!["Succeeded"]!.GetValue<bool>());
        // First throws unless an error with the expected code was reported.
        var error = result[side]!["Errors"]!.AsArray().First(e => e!["ErrorCode"]!.ToString() == code)!;
        Assert.EndsWith(Path.GetFileName(file), error["FilePath"]!.ToString());
        // The other side still succeeds, so build results are reported per side.
        Assert.True(result[side == "FrontendBuild" ? "BackendBuild" : "FrontendBuild"]!["Succeeded"]!.GetValue<bool>());
        Assert.Equal("InProgress", (await project.CloudTaskAsync(taskId))["Status"]!.ToString());
        Assert.Equal(mainBefore, project.RemoteGit("rev-parse main"));
    }
}
