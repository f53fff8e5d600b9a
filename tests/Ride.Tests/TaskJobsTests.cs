/*
 * TaskProject is a shared fixture that runs once for all of TaskJobsTests. It copies the
 * repository's seed.json, replaces its Tasks and Threads, and hands the result to CloudStandIn
 * through CloudSettings before the stack starts. It then creates the project through /api/invoke
 * and reads the project's id back from the cloud state. Its helpers call WorkTaskAsync and
 * CompleteTask, run git in the working copy or in the bare remote, and read tasks and thread
 * messages from the cloud state. Every test changes the same working copy and remote, so each test
 * uses its own task and leaves the repository usable for the tests that follow.
 */
using System.Text.Json.Nodes;
using Ride.Tests.Support;

namespace Ride.Tests;

/// <summary>
/// A project made by CreateLocalProject (the starter kit pushed to its origin on the stand-in's git host), with the
/// tasks below seeded into the cloud stand-in for it. Each task is worked by one test only.
/// </summary>
public sealed class TaskProject : IAsyncLifetime
{
    public const string ProjectName = "task-jobs";
    /// <summary>
    /// Passed to CreateLocalProject as the workspace the project belongs to.
    /// </summary>
    private const string WorkspaceId = "3b0c6a9e-5d1f-4c2a-8e7b-9f4d2c1a6e55";
    /// <summary>
    /// Seeded with no messages, so the review test can expect exactly one message afterwards.
    /// </summary>
    public const string ReviewThreadId = "6f0e1d2c-3b4a-4958-8776-5a4b3c2d1e0f";

    /// <summary>
    /// Id(name) looks tasks up by exact name, so every name must be unique. Two names differ only
    /// by a trailing "!".
    /// </summary>
    public static readonly Dictionary<string, string> Tasks = new()
    {
        ["0a7c31d2-6b1e-4f3a-9d2c-1e5f7a9b3c01"] = "Add a greeting banner",
        ["1b8d42e3-7c2f-4a4b-8e3d-2f6a8b0c4d02"] = "Show the item count",
        ["2c9e53f4-8d3a-4b5c-9f4e-3a7b9c1d5e03"] = "Rename the page title",
        ["3daf6405-9e4b-4c6d-8a5f-4b8c0d2e6f04"] = "Add a greeting banner!",
        ["4eb07516-af5c-4d7e-9b6a-5c9d1e3f7a05"] = "日本語のタスク",
        ["5fc18627-b06d-4e8f-8c7b-6d0e2f4a8b06"] = "Let people export every list they keep to a spreadsheet file",
        ["60d29738-c17e-4f90-9d8c-7e1f3a5b9c07"] = "Pick up an interrupted start",
        ["71e3a849-d28f-4a01-8e9d-8f2a4b6c0d08"] = "Legacy branch untouched",
        ["82f4b95a-e390-4b12-9fae-903b5c7d1e09"] = "Legacy branch worked on",
        ["9305ca6b-f4a1-4c23-8abf-a14c6d8e2f10"] = "Diverged without conflict",
        ["a416db7c-05b2-4d34-9bc0-b25d7e9f3a11"] = "Diverged with conflict",
        ["b527ec8d-16c3-4e45-8cd1-c36e8fa04b12"] = "Nothing changed",
        ["c638fd9e-27d4-4f56-9de2-d47f9ab15c13"] = "Frontend breaks",
        ["d7490eaf-38e5-4a67-8ef3-e58aabc26d14"] = "Backend breaks",
    };

    // Configuration only: the task's diff writes react-app/.env, a project state file.
    public const string ConfigOnlyTaskId = "e85a1fb0-49f6-4b78-9f04-f69bbcd37e15";

    public LocalStack Stack { get; } = new();
    public string ProjectId { get; private set; } = string.Empty;
    /// <summary>
    /// The working copy App.Local makes under Home: Home/rIDE/Projects/task-jobs.
    /// </summary>
    public string Root => Path.Combine(Stack.Home, "rIDE", "Projects", ProjectName);
    /// <summary>
    /// The bare repository CloudStandIn keeps under the git-remotes folder given to it as GitRoot.
    /// </summary>
    private string Remote => Path.Combine(Stack.Home, "git-remotes", "ada-works", ProjectName + ".git");

    public async Task InitializeAsync()
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(LocalStack.RepoRoot, "stubs", "CloudStandIn", "seed.json")))!.AsObject();
        // Every task in Tasks starts with no config diffs. Only the task added next has one: an
        // Add of a non-secret environment variable.
        var tasks = new JsonArray(Tasks.Select(t => SeedTask(t.Key, t.Value, new JsonArray())).ToArray());
        tasks.Add(SeedTask(ConfigOnlyTaskId, "Set the greeting text", new JsonArray(new JsonObject
        {
            ["Operation"] = "Add",
            ["Value"] = new JsonObject { ["Name"] = "VITE_GREETING", ["Type"] = "EnvironmentVariable", ["Value"] = "hello", ["IsSecret"] = false },
        })));
        seed["Tasks"] = tasks;
        seed["Threads"] = new JsonArray(new JsonObject { ["ThreadId"] = ReviewThreadId, ["Messages"] = new JsonArray() });
        var seedFile = Path.Combine(Stack.Home, "seed.json");
        File.WriteAllText(seedFile, seed.ToJsonString());
        // Must be set before Stack.InitializeAsync, because CloudSettings are read only when
        // CloudStandIn starts.
        Stack.CloudSettings["CloudStandIn:SeedFile"] = seedFile;
        await Stack.InitializeAsync();

        var created = await Stack.InvokeJsonAsync("LocalProjectManager", "CreateLocalProject",
            new { WorkspaceId, ProjectName, ProjectDescription = "task jobs" });
        Assert.True(created["Success"]!.GetValue<bool>(), created.ToJsonString());
        // The id is found by matching the project name in the cloud state.
        ProjectId = (await Stack.CloudStateAsync())["Projects"]!.AsArray().First(p => p!["Name"]!.ToString() == ProjectName)!["Id"]!.ToString();
    }

    public Task DisposeAsync() => Stack.DisposeAsync();

    /// <summary>
    /// Each task starts Planned, unassigned, with an empty BranchName and main as its base. The
    /// tests expect WorkTask to move it to InProgress.
    /// </summary>
    private static JsonObject SeedTask(string id, string name, JsonArray configDiffs) => new()
    {
        ["Id"] = id, ["ProjectName"] = ProjectName, ["Name"] = name, ["Status"] = "Planned", ["BaseBranchName"] = "main",
        ["BranchName"] = "", ["AssignedToUserId"] = null, ["ImplementationThreads"] = new JsonArray(),
        ["CanResumeOrImplement"] = true, ["ConfigDiffs"] = configDiffs,
    };

    public Task<JsonNode> WorkAsync(string taskId) =>
        Stack.InvokeJsonAsync("LocalTaskManager", "WorkTaskAsync", new { ProjectId, TaskId = taskId });

    public Task<JsonNode> CompleteAsync(string taskId) =>
        Stack.InvokeJsonAsync("LocalTaskManager", "CompleteTask", new { ProjectId, TaskId = taskId });

    /// <summary>
    /// Runs git in the working copy. Because Run merges stderr into the result, the returned text
    /// can include git's messages.
    /// </summary>
    public string Git(string args) => LocalStack.Run("git", args, Root).Trim();

    /// <summary>
    /// Uses --git-dir so git reads the bare remote directly, without a checkout.
    /// </summary>
    public string RemoteGit(string args) => LocalStack.Run("git", $"--git-dir={Remote} {args}").Trim();

    public async Task<JsonNode> CloudTaskAsync(string taskId) =>
        (await Stack.CloudStateAsync())["Tasks"]!.AsArray().First(t => t!["Id"]!.ToString() == taskId)!;

    public async Task<List<string>> ThreadMessagesAsync(string threadId) =>
        (await Stack.CloudStateAsync())["Threads"]!.AsArray().First(t => t!["ThreadId"]!.ToString() == threadId)!["Messages"]!
            .AsArray().Select(m => m!["Content"]!.ToString()).ToList();

    public void WriteFile(string relativePath, string content) => File.WriteAllText(Path.Combine(Root, relativePath), content);

    /// <summary>Someone else's commit of one file on a branch of the remote, pushed from a clone of their own.</summary>
    public async Task PushAsOtherAsync(string branch, string relativePath, string content)
    {
        var password = (await Stack.CloudStateAsync())["Users"]!.AsArray().First(u => u!["Email"]!.ToString() == LocalStack.UserEmail)!["GitPassword"]!.ToString();
        var clone = Directory.CreateTempSubdirectory("ride-other-").FullName;
        var url = $"{Stack.CloudUrl.Replace("http://", $"http://ada:{Uri.EscapeDataString(password)}@")}/git/ada-works/{ProjectName}.git";
        LocalStack.Run("git", $"clone -q -b {branch} {url} {clone}");
        File.WriteAllText(Path.Combine(clone, relativePath), content);
        LocalStack.Run("git", "add -A", clone);
        // Commits under a different author name, so the check below can tell this commit apart
        // from the project's own commits.
        LocalStack.Run("git", "-c user.name=Bob -c user.email=bob@example.test commit -qm \"Bob's change\"", clone);
        var pushed = LocalStack.Run("git", $"push -q origin {branch}", clone);
        Directory.Delete(clone, recursive: true);
        // The remote branch's tip must carry that author, which proves the push landed. The push
        // output is shown if it did not.
        Assert.True(RemoteGit($"log -1 --format=%an {branch}") == "Bob", pushed);
    }

    public string ReadFile(string relativePath) => File.ReadAllText(Path.Combine(Root, relativePath));
}

/// <summary>The three task jobs, each through /api/invoke on the running App.Local.</summary>
public class TaskJobsTests(TaskProject project) : IClassFixture<TaskProject>
{
    private static string Id(string name) => TaskProject.Tasks.First(t => t.Value == name).Key;

    [Fact]
    public async Task WorkTask_CreatesAndPushesTheTaskBranch_ThenChecksItOutAgain()
    {
        var taskId = Id("Add a greeting banner");
        // The first WorkTask on a task creates its branch and a new thread.
        var first = await project.WorkAsync(taskId);

        Assert.True(first["Success"]!.GetValue<bool>(), first.ToJsonString());
        Assert.True(first["NewThread"]!.GetValue<bool>());
        Assert.Contains(first["PhysicalFileTree"]!["Subdirectories"]!.AsArray(), d => d!["Name"]!.ToString() == "react-app");
        Assert.NotEmpty(first["ArchitectureModelFileTree"]!["Subdirectories"]!.AsArray());
        var task = await project.CloudTaskAsync(taskId);
        var branch = task["BranchName"]!.ToString();
        Assert.Equal("InProgress", task["Status"]!.ToString());
        Assert.Equal(LocalStack.UserId.ToString(), task["AssignedToUserId"]!.ToString());
        // Local HEAD equal to the remote branch means the new branch was pushed.
        Assert.Equal(project.Git("rev-parse HEAD"), project.RemoteGit($"rev-parse {branch}"));
        Assert.Equal(branch, project.Git("branch --show-current"));

        // Leaving the branch checks that a second WorkTask checks it out again, reusing the same
        // thread and branch name instead of creating new ones.
        project.Git("checkout -q main");
        var again = await project.WorkAsync(taskId);

        Assert.True(again["Success"]!.GetValue<bool>(), again.ToJsonString());
        Assert.False(again["NewThread"]!.GetValue<bool>());
        Assert.Equal(first["ThreadId"]!.ToString(), again["ThreadId"]!.ToString());
        Assert.Equal(branch, project.Git("branch --show-current"));
        Assert.Equal(branch, (await project.CloudTaskAsync(taskId))["BranchName"]!.ToString());
    }

    [Fact]
    public async Task BeginTaskCompletionReview_AsksTheAgentForItsReport()
    {
        var result = await project.Stack.InvokeJsonAsync("LocalTaskManager", "BeginTaskCompletionReview",
            new { project.ProjectId, TaskId = Id("Add a greeting banner"), ThreadId = TaskProject.ReviewThreadId });

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        Assert.Contains("StoreTaskCompletionReport", Assert.Single(await project.ThreadMessagesAsync(TaskProject.ReviewThreadId)));
    }

    [Fact]
    public async Task CompleteTask_SavesSyncsBuildsAndHasTheCloudMergeIt()
    {
        var taskId = Id("Show the item count");
        Assert.True((await project.WorkAsync(taskId))["Success"]!.GetValue<bool>());
        // An uncommitted change that CompleteTask must commit, push and have merged into main.
        File.AppendAllText(Path.Combine(project.Root, "react-app", "src", "main.ts"), "console.log('items: 0');\n");

        var result = await project.CompleteAsync(taskId);

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        Assert.True(result["FrontendBuild"]!["Succeeded"]!.GetValue<bool>());
        Assert.True(result["BackendBuild"]!["Succeeded"]!.GetValue<bool>());
        var task = await project.CloudTaskAsync(taskId);
        Assert.Equal("Complete", task["Status"]!.ToString());
        // The returned commit is the remote branch's tip, and main contains the change, so the
        // merge reached the remote.
        Assert.Equal(result["CommitSha"]!.ToString(), project.RemoteGit($"rev-parse {task["BranchName"]}"));
        Assert.Contains("items: 0", project.RemoteGit("show main:react-app/src/main.ts"));
    }

    [Fact]
    public async Task CompleteTask_WithAConflictingChangeOnMain_StopsAndTellsTheAgent()
    {
        var taskId = Id("Rename the page title");
        var work = await project.WorkAsync(taskId);
        Assert.True(work["Success"]!.GetValue<bool>(), work.ToJsonString());
        var index = Path.Combine("react-app", "index.html");
        var original = project.ReadFile(index);
        project.WriteFile(index, original.Replace("<title>", "<title>Tasks - "));
        // Another committer changes the same title line on main, so merging main into the task
        // branch must conflict on index.html.
        await project.PushAsOtherAsync("main", index, original.Replace("<title>", "<title>Lists - "));
        var mainBefore = project.RemoteGit("rev-parse main");
        try
        {
            var result = await project.CompleteAsync(taskId);

            Assert.False(result["Success"]!.GetValue<bool>(), result.ToJsonString());
            Assert.Equal("react-app/index.html", Assert.Single(result["GitOperation"]!["Conflict"]!["Files"]!.AsArray())!["Path"]!.ToString());
            Assert.Contains("<<<<<<<", project.ReadFile(index));
            Assert.Contains(await project.ThreadMessagesAsync(work["ThreadId"]!.ToString()), m => m.Contains("git conflicts") && m.Contains("react-app/index.html"));
            // Main on the remote and the cloud task status must both be unchanged after the failed
            // completion.
            Assert.Equal(mainBefore, project.RemoteGit("rev-parse main"));
            Assert.Equal("InProgress", (await project.CloudTaskAsync(taskId))["Status"]!.ToString());
        }
        finally
        {
            // CompleteTask leaves a merge in progress with conflict markers. Aborting it restores
            // the working copy for later tests that share the fixture.
            project.Git("merge --abort");
        }
    }
}
