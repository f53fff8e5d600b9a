/*
 * Runs the project jobs end to end through the local app's invoke endpoint. Effects are checked in
 * three places: the project folder under the fixture's home, a bare git remote beside it, and the
 * cloud state the fixture exposes. ProjectHelpers creates each project through the real
 * CreateLocalProject call and finds its record and folder by the hyphenated lower-case name, so
 * each test uses a project name no other test uses. LegacyHostStack wraps a separate LocalStack
 * whose canonical git host is set before startup, for the remote-rewriting migration.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ride.Tests.Support;

namespace Ride.Tests;

/// <summary>
/// The project jobs (LocalProjectManager, LocalMigrationManager) through App.Local's /api/invoke, on projects each test
/// makes with CreateLocalProject, and what they leave on disk, in the project's remote and in the cloud stand-in.
/// </summary>
public class ProjectJobsTests : IClassFixture<LocalStack>
{
    /// <summary>
    /// Every created project goes into this workspace, and GetProjectOverviewByIdAsync is expected
    /// to report this id back.
    /// </summary>
    public const string WorkspaceId = "3b0c6a9e-5d1f-4c2a-8e7b-9f4d2c1a6e55";
    private readonly LocalStack _stack;

    public ProjectJobsTests(LocalStack stack) => _stack = stack;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CreateLocalProject_PushesTheStarterKitAndRegistersTheProject(bool desktop)
    {
        // The desktop case must add a productName to package.json and an electron main file, and
        // must record the project as a desktop one. The plain case must have none of these.
        var (project, root) = await ProjectHelpers.CreateAsync(_stack, desktop ? "Desk Notes" : "Tea Shop", desktop);

        var package = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "react-app", "package.json")))!;
        Assert.Equal(project["Name"]!.ToString(), package["name"]!.ToString());
        Assert.Equal("Ada Local", package["author"]!["name"]!.ToString());
        Assert.Equal(desktop, package["productName"] is not null);
        Assert.Equal(desktop, File.Exists(Path.Combine(root, "react-app", "electron", "main.cjs")));
        Assert.Equal(desktop, project["IsDesktopElectronProject"]!.GetValue<bool>());
        // The remote's main branch must already hold the starter commit, so creation pushes as
        // well as writing files locally.
        Assert.Contains("Initial StarterKit commit", ProjectHelpers.RemoteLog(_stack, project));
    }

    [Theory]
    [InlineData("  ", false, "Project name is required.")]
    [InlineData("Taken Local", false, "A local project named 'taken local' already exists.")]
    [InlineData("Taken Remote", true, "The repository 'ada-works/taken-remote' already exists.")]
    public async Task CreateLocalProject_RefusesABlankOrTakenName(string name, bool localFolderGone, string message)
    {
        // A blank name skips setup. Otherwise a project is made first, and the second request uses
        // the lower-cased name, which maps to the same folder and repository.
        if (name.Trim().Length > 0)
        {
            var (_, root) = await ProjectHelpers.CreateAsync(_stack, name);
            // The same name again, in other letters; or the name of a project whose folder is gone from this machine.
            name = name.ToLowerInvariant();
            // Moving the folder leaves only the remote and the cloud record behind. The expected
            // refusal then names the repository instead of the local project.
            if (localFolderGone)
                Directory.Move(root, root + "-moved");
        }
        // Comparing the cloud project count before and after shows that a refused name adds no
        // record.
        var before = (await _stack.CloudStateAsync())["Projects"]!.AsArray().Count;

        var result = await ProjectHelpers.CreateRawAsync(_stack, name, desktop: false);

        Assert.False(result["Success"]!.GetValue<bool>());
        Assert.Equal(message, result["Message"]!.ToString());
        Assert.Equal(before, (await _stack.CloudStateAsync())["Projects"]!.AsArray().Count);
    }

    [Fact]
    public async Task GetProjectOverviewByIdAsync_ReturnsTheProjectAndItsWorkspace()
    {
        var (project, _) = await ProjectHelpers.CreateAsync(_stack, "Overview Shop");

        var overview = await _stack.InvokeJsonAsync("LocalProjectManager", "GetProjectOverviewByIdAsync", new { ProjectId = project["Id"] });

        Assert.Equal("Overview Shop", overview["UserFriendlyName"]!.ToString());
        // The stored Name is the hyphenated lower-case form, while UserFriendlyName keeps the name
        // as typed.
        Assert.Equal("overview-shop", overview["Name"]!.ToString());
        Assert.Equal(WorkspaceId, overview["WorkspaceId"]!.ToString());
        Assert.Equal(0, overview["WorkflowCount"]!.GetValue<int>());
    }

    [Fact]
    public async Task InitializeVersionAsync_CreatesTheVersionAndItsBranch_EnsureVersionBranchAsync_ReopensIt()
    {
        var (project, root) = await ProjectHelpers.CreateAsync(_stack, "Versioned App", versionFlow: true);

        // With version flow on, initializing must create a version, check out its branch locally
        // and push that branch to the remote.
        var init = await _stack.InvokeJsonAsync("LocalProjectManager", "InitializeVersionAsync", new { ProjectId = project["Id"] });
        Assert.True(init["Success"]!.GetValue<bool>(), init.ToJsonString());
        Assert.True(init["CreatedVersion"]!.GetValue<bool>());
        var branch = init["Version"]!["Branch"]!.ToString();
        Assert.Equal(branch, LocalStack.Run("git", "branch --show-current", root).Trim());
        Assert.Contains(branch, LocalStack.Run("git", $"--git-dir={ProjectHelpers.RemotePath(_stack, project)} branch"));

        // Switching back to main first means EnsureVersionBranchAsync must return the same version
        // id and check its branch out again.
        LocalStack.Run("git", "checkout -q main", root);
        var ensure = await _stack.InvokeJsonAsync("LocalProjectManager", "EnsureVersionBranchAsync", new { ProjectId = project["Id"] });
        Assert.True(ensure["Success"]!.GetValue<bool>(), ensure.ToJsonString());
        Assert.Equal(init["Version"]!["Id"]!.ToString(), ensure["Version"]!["Id"]!.ToString());
        Assert.Equal(branch, LocalStack.Run("git", "branch --show-current", root).Trim());
    }

    [Fact]
    public async Task PrepareLatestMainForLocalRunAsync_ChecksOutMainAtTheRemoteTip()
    {
        var (project, root) = await ProjectHelpers.CreateAsync(_stack, "Run Main");
        // Leaving the working copy on a side branch while the cloud commits a new README on main
        // forces the job both to switch branches and to take the remote tip.
        LocalStack.Run("git", "checkout -q -b side", root);
        // The cloud commits on main, as a migration step does.
        await ProjectHelpers.CloudAsync(_stack, "MigrationManager", "MigrateProjectReadmeAsync", new { ProjectId = project["Id"], ReadmeContent = "# Run Main\n" });

        var result = await _stack.InvokeJsonAsync("LocalProjectManager", "PrepareLatestMainForLocalRunAsync", new { ProjectId = project["Id"] });

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        Assert.Equal("main", LocalStack.Run("git", "branch --show-current", root).Trim());
        Assert.Equal("# Run Main\n", File.ReadAllText(Path.Combine(root, "README.md")));
    }

    [Fact]
    public async Task GetFullEnvironmentConfigAsync_ReturnsTheEnvironmentWithSecretsBlanked()
    {
        var (project, _) = await ProjectHelpers.CreateAsync(_stack, "Config Shop");
        // Sets one plain value and one secret value on a Staging environment by calling the cloud
        // directly.
        await ProjectHelpers.SetEnvironmentsAsync(_stack, project, new JsonObject
        {
            ["Name"] = "Staging", ["Role"] = "Development", ["LifecycleState"] = "Ready", ["SupabaseProjectRef"] = "ref1",
            ["ConfigValues"] = new JsonArray(
                new JsonObject { ["Name"] = "VITE_API_URL", ["Type"] = "Constant", ["Value"] = "https://api.local", ["IsSecret"] = false },
                new JsonObject { ["Name"] = "SupabaseDatabasePassword", ["Type"] = "Variable", ["Value"] = "hunter2", ["IsSecret"] = true }),
        });

        var config = await _stack.InvokeJsonAsync("LocalProjectManager", "GetFullEnvironmentConfigAsync",
            new { ProjectId = project["Id"], EnvironmentName = "Staging" });

        Assert.Equal("config-shop", config["ProjectName"]!.ToString());
        Assert.Equal("ref1", config["SupabaseProjectRef"]!.ToString());
        var values = config["ConfigValues"]!.AsArray();
        Assert.Equal("https://api.local", values[0]!["Value"]!.ToString());
        // The secret's value must come back null, and its text must appear nowhere in the
        // response.
        Assert.Null(values[1]!["Value"]);
        Assert.DoesNotContain("hunter2", config.ToJsonString());
    }

    /// <summary>
    /// The environment is Test Env, whose folder is test-env. The expected path is the innermost
    /// existing folder under its release folder, or the bare release folder when only another
    /// environment's folder exists. The expected string is ignored when nothing was made, because
    /// then the output must be null.
    /// </summary>
    [Theory]
    [InlineData(null, "")]
    [InlineData("release", "release")]
    [InlineData("release/test-env", "release/test-env")]
    [InlineData("release/test-env/win-unpacked", "release/test-env/win-unpacked")]
    [InlineData("release/other-env", "release")]
    public async Task GetEnvironmentDeployOutputAsync_PicksTheEnvironmentsReleaseFolder(string? made, string expected)
    {
        // A random suffix keeps each case's project name, and so its folder, apart from the
        // others.
        var (project, root) = await ProjectHelpers.CreateAsync(_stack, "Release " + Guid.NewGuid().ToString("N")[..8]);
        if (made is not null)
            Directory.CreateDirectory(Path.Combine(root, "react-app", made));

        var output = await _stack.InvokeJsonAsync("LocalProjectManager", "GetEnvironmentDeployOutputAsync",
            new { ProjectId = project["Id"], EnvironmentName = "Test Env" });

        Assert.Equal(made is null ? null : Path.Combine(root, "react-app", expected), output["LocalArtifactOutputPath"]?.ToString());
    }

    [Fact]
    public async Task CheckAndApplyMigrationsAsync_BringsAnOldProjectToTheLatestVersion()
    {
        var (project, root) = await ProjectHelpers.CreateAsync(_stack, "Old Shop");
        // Setting the stored version to zero makes the project look as old as possible before the
        // ladder runs.
        await ProjectHelpers.CloudAsync(_stack, "MigrationManager", "UpdateProjectVersionAsync", new { ProjectId = project["Id"], NewVersion = 0 });

        var result = await _stack.InvokeJsonAsync("LocalMigrationManager", "CheckAndApplyMigrationsAsync", new { ProjectId = project["Id"] });

        Assert.True(result["MigrationsApplied"]!.GetValue<bool>(), result.ToJsonString());
        Assert.Null(result["FailedMigrationVersion"]);
        // The first notice must be for step 12. The project must end at version 30 with version
        // flow on and an AppName value equal to its hyphenated name.
        Assert.Equal(12, result["Notices"]![0]!["Version"]!.GetValue<int>());
        var stored = await ProjectHelpers.StoredAsync(_stack, project);
        Assert.Equal(30, stored["MigrationVersion"]!.GetValue<int>());
        Assert.True(stored["UseVersionFlow"]!.GetValue<bool>());
        Assert.Contains(stored["ConfigValues"]!.AsArray(), c => c!["Name"]!.ToString() == "AppName" && c["Value"]!.ToString() == "old-shop");
        // Added files are read from the remote's main branch, so the steps must have committed and
        // pushed them, not just written them locally.
        var files = LocalStack.Run("git", $"--git-dir={ProjectHelpers.RemotePath(_stack, project)} ls-tree -r --name-only main");
        foreach (var file in new[] { ".gitea/workflows/deploy.yml", "global.json", "README.md", "react-app/src/api/api-client.ts" })
            Assert.Contains(file, files);
        Assert.Contains("restart-on-deps-change", LocalStack.Run("git", $"--git-dir={ProjectHelpers.RemotePath(_stack, project)} show main:react-app/vite.config.ts"));
        // These checks read the working copy, so the steps must also leave their changes on disk.
        Assert.True(File.Exists(Path.Combine(root, "Services", "App.Api.Tests", "App.Api.Tests.csproj")));
        Assert.Contains("appsettings.Development.json", File.ReadAllText(Path.Combine(root, "Services", "App.Api", "App.Api.csproj")));
    }

    [Fact]
    public async Task DeleteProjectAsync_RemovesTheLocalFilesTheRemoteAndTheRecord()
    {
        var (project, root) = await ProjectHelpers.CreateAsync(_stack, "Short Lived");

        // Deleting must remove all three: the local folder, the bare remote, and the cloud record,
        // which is looked up by name.
        var result = await _stack.InvokeJsonAsync("LocalProjectManager", "DeleteProjectAsync", new { ProjectId = project["Id"] });

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        Assert.True(result["GiteaRepoDeleted"]!.GetValue<bool>());
        Assert.False(Directory.Exists(root));
        Assert.False(Directory.Exists(ProjectHelpers.RemotePath(_stack, project)));
        Assert.False(await ProjectHelpers.ExistsAsync(_stack, "short-lived"));
    }
}

/// <summary>Projects made through the program's own CreateLocalProject, and the stand-in calls a test sets up with.</summary>
internal static class ProjectHelpers
{
    /// <summary>
    /// Returns the job's result without checking it, for tests that expect a refusal.
    /// </summary>
    public static async Task<JsonNode> CreateRawAsync(LocalStack stack, string name, bool desktop = false, bool versionFlow = false) =>
        await stack.InvokeJsonAsync("LocalProjectManager", "CreateLocalProject", new
        {
            WorkspaceId = ProjectJobsTests.WorkspaceId, ProjectName = name, ProjectDescription = "Made by a test",
            CreateDesktopElectronProject = desktop, UseVersionFlow = versionFlow,
        });

    /// <summary>
    /// Asserts success, then finds the record by the hyphenated lower-case name: "Tea Shop" becomes
    /// tea-shop, and repeated spaces give one hyphen because empty parts are dropped. Single throws
    /// unless exactly one record has that name.
    /// </summary>
    public static async Task<(JsonObject Project, string Root)> CreateAsync(LocalStack stack, string name, bool desktop = false, bool versionFlow = false)
    {
        var result = await CreateRawAsync(stack, name, desktop, versionFlow);
        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        var safe = string.Join('-', name.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var project = (await stack.CloudStateAsync())["Projects"]!.AsArray().OfType<JsonObject>().Single(p => p["Name"]!.ToString() == safe);
        // The folder path expects projects to live under rIDE/Projects in the fixture's home.
        return (project, Path.Combine(stack.Home, "rIDE", "Projects", safe));
    }

    public static async Task<bool> ExistsAsync(LocalStack stack, string name) =>
        (await stack.CloudStateAsync())["Projects"]!.AsArray().Any(p => p!["Name"]!.ToString() == name);

    public static async Task<JsonObject> StoredAsync(LocalStack stack, JsonNode project) =>
        (await stack.CloudStateAsync())["Projects"]!.AsArray().OfType<JsonObject>().Single(p => p["Id"]!.ToString() == project["Id"]!.ToString());

    /// <summary>
    /// Bare remotes sit under git-remotes in the fixture's home, by owner, then by repository name
    /// with a .git suffix.
    /// </summary>
    public static string RemotePath(LocalStack stack, JsonNode project) =>
        Path.Combine(stack.Home, "git-remotes", project["GiteaRepoOwner"]!.ToString(), project["GiteaRepoName"] + ".git");

    /// <summary>
    /// Lists the commit subjects on the remote's main branch, one per line.
    /// </summary>
    public static string RemoteLog(LocalStack stack, JsonNode project) =>
        LocalStack.Run("git", $"--git-dir={RemotePath(stack, project)} log --format=%s main");

    /// <summary>A call straight to the cloud stand-in, for a state the program would have left behind earlier.</summary>
    public static async Task<JsonNode> CloudAsync(LocalStack stack, string manager, string method, object parameter)
    {
        // Wraps the parameter in a one-element Parameters array and sends it with the fixture's
        // token.
        var request = new HttpRequestMessage(HttpMethod.Post, stack.CloudUrl + "/api/invoke")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { ManagerName = manager, MethodName = method, Parameters = new[] { parameter } }),
                Encoding.UTF8, "application/json"),
        };
        request.Headers.Authorization = new("Bearer", stack.Token);
        using var response = await stack.Http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        // A failed call fails the test, with the response body as the message.
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonNode.Parse(body)!;
    }

    /// <summary>Gives the project these environments (and nothing else changes), as environment creation leaves them.</summary>
    public static Task<JsonNode> SetEnvironmentsAsync(LocalStack stack, JsonNode project, params JsonObject[] environments) =>
        CloudAsync(stack, "ProjectManager", "UpdateProjectInfo", new JsonObject { ["Id"] = project["Id"]!.DeepClone(), ["Environments"] = new JsonArray(environments) });
}

/// <summary>App.Local with the canonical Gitea host that the legacy-remote migration rewrites to.</summary>
public sealed class LegacyHostStack : IAsyncLifetime
{
    /// <summary>
    /// The stack is created with the fixture, so its settings can be changed before it starts.
    /// </summary>
    public LocalStack Stack { get; } = new();

    public Task InitializeAsync()
    {
        // This is set before InitializeAsync, so the local app starts with this canonical host in
        // its configuration.
        Stack.LocalSettings["LocalAppConfiguration:GiteaHostUrl"] = "https://git.dev.example";
        return Stack.InitializeAsync();
    }

    public Task DisposeAsync() => Stack.DisposeAsync();
}

public class LegacyGiteaRemotesTests : IClassFixture<LegacyHostStack>
{
    private readonly LocalStack _stack;

    public LegacyGiteaRemotesTests(LegacyHostStack fixture) => _stack = fixture.Stack;

    [Fact]
    public async Task MigrateLegacyGiteaRemotesAsync_RewritesOnlyRemotesOnTheLegacyHost()
    {
        // Builds one repository in the projects folder and a folder beside it that is not a
        // repository. The repository's origin fetch and push URLs are on the legacy host and port,
        // and its mirror is on a different port.
        var projects = Directory.CreateDirectory(Path.Combine(_stack.Home, "rIDE", "Projects")).FullName;
        var legacy = Path.Combine(projects, "legacy-app");
        LocalStack.Run("git", $"init -q {legacy}");
        LocalStack.Run("git", "remote add origin http://203.0.113.10:3000/ada-works/legacy-app.git", legacy);
        LocalStack.Run("git", "config remote.origin.pushurl http://203.0.113.10:3000/ada-works/legacy-app.git", legacy);
        LocalStack.Run("git", "remote add mirror http://203.0.113.10:30001/ada-works/legacy-app.git", legacy);
        Directory.CreateDirectory(Path.Combine(projects, "not-a-repo"));

        var result = await _stack.InvokeJsonAsync("LocalMigrationManager", "MigrateLegacyGiteaRemotesAsync", new { });

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        // The expected counts fit two folders seen, two URLs rewritten (origin's fetch and push
        // URLs), one folder skipped, and one remote left unchanged.
        Assert.Equal((2, 2, 1, 1), (result["RepositoryCount"]!.GetValue<int>(), result["ChangedCount"]!.GetValue<int>(),
            result["SkippedCount"]!.GetValue<int>(), result["UnchangedCount"]!.GetValue<int>()));
        string Url(string key) => LocalStack.Run("git", $"config --local --get {key}", legacy).Trim();
        Assert.Equal("https://git.dev.example/ada-works/legacy-app.git", Url("remote.origin.url"));
        Assert.Equal("https://git.dev.example/ada-works/legacy-app.git", Url("remote.origin.pushurl"));
        // The mirror's port differs from the legacy one, so its URL must stay as it was.
        Assert.Equal("http://203.0.113.10:30001/ada-works/legacy-app.git", Url("remote.mirror.url"));
    }
}
