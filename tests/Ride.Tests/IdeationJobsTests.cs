/*
 * Checks the Designer's jobs through LocalStack. The nested Stack fixture writes a seed with
 * designs and extra projects before LocalStack starts. The lifecycle test takes one session
 * through Start, Status polling, WriteFile, Undo, Prototype, Release, Stop and Close. The rule
 * tests share one prepared session: its task is cached on the fixture, so it is made on first use
 * and reused later. The refresh tests run against seeded projects with 2 and 7 pending syncs.
 */
using System.Net;
using System.Text.Json.Nodes;
using Ride.Tests.Support;

namespace Ride.Tests;

/// <summary>
/// The Designer's jobs through /api/invoke: the ideation workspace (LocalIdeationManager.WorkspaceAsync on a project
/// made by CreateLocalProject, previewed with Vite from the npm registry) and the design refresh
/// (RefreshProjectDesignAsync against designs the cloud stand-in is seeded with).
/// </summary>
public class IdeationJobsTests : IClassFixture<IdeationJobsTests.Stack>
{
    private const string WorkspaceId = "3b0c6a9e-5d1f-4c2a-8e7b-9f4d2c1a6e55";
    private readonly Stack _fixture;
    /// <summary>
    /// Shortcut to the fixture's LocalStack.
    /// </summary>
    private LocalStack S => _fixture.Local;

    public IdeationJobsTests(Stack fixture) => _fixture = fixture;

    /// <summary>LocalStack with a seed that holds the designs (by project name) and the refresh projects.</summary>
    public sealed class Stack : IAsyncLifetime
    {
        public LocalStack Local { get; } = new();
        /// <summary>The rules' workspace: started once, its baseline copied, its preview stopped.</summary>
        public Task<(string ProjectId, string SessionId)>? Prepared;

        /// <summary>
        /// The seed must be written and CloudSettings pointed at it before Local.InitializeAsync,
        /// so the cloud starts with these designs.
        /// </summary>
        public Task InitializeAsync()
        {
            var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(LocalStack.RepoRoot, "stubs", "CloudStandIn", "seed.json")))!;
            // The lifecycle project's design has one pending sync, so the preview is expected to
            // show #001 at revision 2.
            var designs = new JsonObject
            {
                ["idea-lifecycle"] = Design(1),
            };
            foreach (var pending in new[] { 2, 7 })
            {
                // Adds projects whose ids come from RefreshProject, named after their pending
                // count, each with a matching design.
                seed["Projects"]!.AsArray().Add(new JsonObject { ["Id"] = RefreshProject(pending), ["Name"] = $"idea-refresh-{pending}" });
                designs[$"idea-refresh-{pending}"] = Design(pending);
            }
            // Replaces any Designs in the seed file with these three.
            seed["Designs"] = designs;
            var file = Path.Combine(Local.Home, "cloud-seed.json");
            File.WriteAllText(file, seed.ToJsonString());
            Local.CloudSettings["CloudStandIn:SeedFile"] = file;
            return Local.InitializeAsync();
        }

        public Task DisposeAsync() => Local.DisposeAsync();

        /// <summary>
        /// The last GUID group is eleven zeros and the number, so a one-digit count gives a
        /// well-formed id, for example 7 → 00000000-0000-0000-0000-000000000007.
        /// </summary>
        public static string RefreshProject(int pending) => $"00000000-0000-0000-0000-00000000000{pending}";

        /// <summary>A design with one file, and the given number of syncs queued, each changing that file.</summary>
        private static JsonObject Design(int pending) => new()
        {
            ["Files"] = new JsonArray(DesignFile("body { color: navy; }\n")),
            ["PendingSyncs"] = new JsonArray(Enumerable.Range(1, pending)
                .Select(i => (JsonNode)new JsonArray(DesignFile($"body {{ color: #00{i}; }}\n"))).ToArray()),
        };

        private static JsonObject DesignFile(string content) =>
            new() { ["Path"] = "react-app/src/design.css", ["BaseContent"] = null, ["Content"] = content };
    }

    [Fact]
    public async Task Workspace_StartsPreviewWritesUndoesPrototypesAndCloses()
    {
        var (projectId, session) = await OpenAsync("idea-lifecycle");
        var project = Path.Combine(S.Home, "rIDE", "Projects", "idea-lifecycle");
        // The experiment folder is the session id with its hyphens removed, under rIDE/Ideation.
        var experiment = Path.Combine(S.Home, "rIDE", "Ideation", session.Replace("-", ""));

        // The client run id comes back as RunId, and the owner token is 64 characters.
        var started = await WorkspaceAsync(projectId, session, "Start", clientRunId: "run-1");
        Assert.Equal(("Starting", "run-1"), (started["State"]!.ToString(), started["RunId"]!.ToString()));
        var token = started["OwnerToken"]!.ToString();
        Assert.Equal(64, token.Length);

        // Status with the owner token until the preview answers.
        JsonNode status;
        // Polls every second for up to four minutes. An Error state fails at once; if the deadline
        // passes first, the URL read below fails.
        var deadline = DateTime.UtcNow.AddMinutes(4);
        do
        {
            await Task.Delay(1000);
            status = await WorkspaceAsync(projectId, session, "Status", token: token);
            Assert.NotEqual("Error", status["State"]!.ToString());
        } while (status["State"]!.ToString() != "Running" && DateTime.UtcNow < deadline);
        Assert.Equal(token, status["OwnerToken"]!.ToString());
        var preview = status["PreviewUrl"]!.ToString().TrimEnd('/');
        Assert.Contains("<div id=\"app\">", await S.Http.GetStringAsync(preview + "/"));
        // The design (synced once on the way: navy → #001) is laid over the experiment.
        Assert.Contains("#001", await S.Http.GetStringAsync(preview + "/src/design.css"));
        // Revision 2 is the first revision plus the one sync, matching 1 + pending − left in the
        // refresh test.
        Assert.Equal(2, status["DesignRevision"]!.GetValue<int>());

        // The write was given as src/main.ts but is reported as react-app/src/main.ts, so such
        // paths are placed under react-app.
        var written = await WorkspaceAsync(projectId, session, "WriteFile", path: "src/main.ts", content: "document.title = 'Hello idea';\n");
        Assert.Contains("react-app/src/main.ts", Strings(written["ChangedFiles"]));
        Assert.Contains("Hello idea", await S.Http.GetStringAsync(preview + "/src/main.ts"));

        await WorkspaceAsync(projectId, session, "WriteFile", path: "react-app/src/extra.ts", content: "export const x = 1;\n");
        // Undo removes only the latest write, extra.ts, which is gone from disk and from
        // ChangedFiles. main.ts is kept, as the prototype below shows.
        var undone = await WorkspaceAsync(projectId, session, "Undo");
        Assert.False(File.Exists(Path.Combine(experiment, "react-app", "src", "extra.ts")));
        Assert.DoesNotContain("react-app/src/extra.ts", Strings(undone["ChangedFiles"]));

        var prototype = await WorkspaceAsync(projectId, session, "Prototype");
        // The prototype lists the synced design file and the kept edit, in this order.
        Assert.Equal(["react-app/src/design.css", "react-app/src/main.ts"], Strings(prototype["ChangedFiles"]));
        // The patch is based on the project's HEAD. git apply --check prints nothing when the
        // patch applies, so empty output means it fits the project.
        Assert.Equal(LocalStack.Run("git", "rev-parse HEAD", project).Trim(), prototype["BaselineCommit"]!.ToString());
        var patch = Path.Combine(S.Home, "prototype.patch");
        File.WriteAllText(patch, prototype["PrototypePatch"]!.ToString());
        Assert.Equal("", LocalStack.Run("git", $"apply --check {patch}", project));
        Assert.Equal("react-app/src/design.css", prototype["DesignFiles"]![0]!["Path"]!.ToString());

        // Edits wait while the prototype is being sent, until it is released.
        var refused = await WorkspaceAsync(projectId, session, "WriteFile", path: "src/late.ts", content: "1");
        Assert.Equal("SnapshotBeingSent", refused["Reason"]!.ToString());
        // Release needs the owner token here. Afterwards edits are accepted again.
        Assert.True((await WorkspaceAsync(projectId, session, "Release", token: token))["Success"]!.GetValue<bool>());

        var stopped = await WorkspaceAsync(projectId, session, "Stop", token: token);
        // Stop turns the state Off and clears the preview URL. The server must then stop
        // answering.
        Assert.Equal(("Off", ""), (stopped["State"]!.ToString(), stopped["PreviewUrl"]!.ToString()));
        Assert.True(await GoneAsync(preview), "the preview still answers after Stop");

        await WorkspaceAsync(projectId, session, "Close", token: token);
        // Close deletes the experiment folder and ends the session for good: a later Start is
        // refused with SessionEnded.
        Assert.False(Directory.Exists(experiment));
        var afterClose = await WorkspaceAsync(projectId, session, "Start");
        Assert.Equal((false, "SessionEnded"), (afterClose["Success"]!.GetValue<bool>(), afterClose["Reason"]!.ToString()));
    }

    /// <summary>Syncs repeat while the cloud says more are needed, five calls at most.</summary>
    [Theory]
    [InlineData(2, 0)]
    [InlineData(7, 2)]
    public async Task RefreshProjectDesign_SyncsWhileNeededUpToFivePasses(int pending, int left)
    {
        // Traced for 7 pending: five syncs run, 2 are left, the revision is 1 + 5 = 6 and the file
        // reads #005. For 2 pending: 0 left, revision 3, file #002.
        var result = await S.InvokeJsonAsync("LocalIdeationManager", "RefreshProjectDesignAsync", new { ProjectId = Stack.RefreshProject(pending) });

        Assert.True(result["Success"]!.GetValue<bool>());
        var design = (await S.CloudStateAsync())["Designs"]![$"idea-refresh-{pending}"]!;
        Assert.Equal(left, design["PendingSyncs"]!.AsArray().Count);
        Assert.Equal(1 + pending - left, design["DesignRevision"]!.GetValue<int>());
        Assert.Contains($"#00{pending - left};", design["Files"]![0]!["Content"]!.ToString());
        Assert.Equal(left == 0 ? "Design is up to date." : $"Design synced; {left} more to sync.", result["Message"]!.ToString());
    }

    /// <summary>Only the draft's current session is served; an owner token does not carry over to another session.</summary>
    [Theory]
    [InlineData("none", "Open the current Designer session")]
    [InlineData("other", "This Designer session has ended")]
    [InlineData("other-with-token", "This Designer session has ended")]
    public async Task Workspace_RefusesSessionsThatAreNotCurrent(string session, string refusal)
    {
        // The token is taken from the current session so the last row can offer it to a different
        // session.
        var (projectId, current) = await PreparedAsync();
        var token = (await WorkspaceAsync(projectId, current, "Status"))["OwnerToken"]!.ToString();

        // Rows: "none" sends no session id; "other" sends a new id with no token;
        // "other-with-token" sends a new id with the current session's token. All three must be
        // refused with 409.
        using var response = await S.InvokeAsync("LocalIdeationManager", "WorkspaceAsync", new
        {
            ProjectId = projectId,
            SessionId = session == "none" ? null : (Guid?)Guid.NewGuid(),
            OwnerToken = session == "other-with-token" ? token : "",
            Operation = "Status",
        });

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.StartsWith("ERROR: " + refusal, await response.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("WriteFile", "../outside.ts", "InvalidExperimentFolder")]
    [InlineData("WriteFile", "react-app/node_modules/vite/x.js", "InvalidExperimentFolder")]
    [InlineData("Undo", "", "NoEditsToUndo")]
    public async Task Workspace_RefusesEditsOutsideTheExperimentOrWithNothingToUndo(string operation, string path, string reason)
    {
        // These rows run on the shared prepared session, so an accepted write would leave an edit
        // that later tests would see.
        var (projectId, session) = await PreparedAsync();

        var result = await WorkspaceAsync(projectId, session, operation, path: path, content: "x");

        Assert.Equal((false, reason), (result["Success"]!.GetValue<bool>(), result["Reason"]!.ToString()));
        // The escaping path must not have been written next to the Ideation folder.
        Assert.False(File.Exists(Path.Combine(S.Home, "rIDE", "outside.ts")));
    }

    [Fact]
    public async Task Prototype_WithNoChanges_HasAnEmptyPatch()
    {
        var (projectId, session) = await PreparedAsync();

        var result = await WorkspaceAsync(projectId, session, "Prototype");
        // Released at once, because an unreleased prototype leaves the shared session refusing
        // edits with SnapshotBeingSent.
        await WorkspaceAsync(projectId, session, "Release");

        Assert.True(result["Success"]!.GetValue<bool>());
        Assert.Equal(("", 0), (result["PrototypePatch"]!.ToString(), result["ChangedFiles"]!.AsArray().Count));
        Assert.Equal("The prototype has no changes to include.", result["Message"]!.ToString());
    }

    /// <summary>A project without a design whose workspace is started until its baseline is copied, then stopped.</summary>
    private Task<(string, string)> PreparedAsync() => _fixture.Prepared ??= Prepare();

    /// <summary>
    /// Waits up to 300 × 100 ms = 30 s for the .ideation-baseline marker, then stops the preview
    /// with the owner token. A marker that never appears does not fail this step.
    /// </summary>
    private async Task<(string, string)> Prepare()
    {
        var (projectId, session) = await OpenAsync("idea-rules");
        var token = (await WorkspaceAsync(projectId, session, "Start"))["OwnerToken"]!.ToString();
        var marker = Path.Combine(S.Home, "rIDE", "Ideation", session.Replace("-", ""), ".ideation-baseline");
        for (var i = 0; i < 300 && !File.Exists(marker); i++)
            await Task.Delay(100);
        await WorkspaceAsync(projectId, session, "Stop", token: token);
        return (projectId, session);
    }

    /// <summary>Creates the project as the program does and returns it with its draft's current session.</summary>
    private async Task<(string ProjectId, string SessionId)> OpenAsync(string name)
    {
        var created = await S.InvokeJsonAsync("LocalProjectManager", "CreateLocalProject",
            new { WorkspaceId, ProjectName = name, ProjectDescription = "ideation" });
        Assert.True(created["Success"]!.GetValue<bool>(), created.ToJsonString());
        // The project is created the same way as in GitCredentialTests and found by name in cloud
        // state.
        var projectId = (await S.CloudStateAsync())["Projects"]!.AsArray().First(p => p!["Name"]!.ToString() == name)!["Id"]!.ToString();
        // The first call opens the draft in the cloud, which gives the session; without one it is refused.
        using (await S.InvokeAsync("LocalIdeationManager", "WorkspaceAsync", new { ProjectId = projectId, Operation = "Status" })) { }
        // The draft is found by its project id. Its IdeationThreadId is the session id that later
        // calls must send.
        var draft = (await S.CloudStateAsync())["IdeationDrafts"]!.AsArray().First(d => d!["ProjectId"]!.ToString() == projectId)!;
        return (projectId, draft["IdeationThreadId"]!.ToString());
    }

    /// <summary>
    /// Sends empty strings for unused fields, so each call names only what its operation needs.
    /// </summary>
    private Task<JsonNode> WorkspaceAsync(string projectId, string session, string operation,
        string token = "", string clientRunId = "", string path = "", string content = "") =>
        S.InvokeJsonAsync("LocalIdeationManager", "WorkspaceAsync", new
        {
            ProjectId = projectId, SessionId = session, OwnerToken = token, ClientRunId = clientRunId,
            Operation = operation, FilePath = path, Content = content,
        });

    private async Task<bool> GoneAsync(string url)
    {
        // Up to 50 tries, 200 ms apart, about ten seconds. Any response, whatever its status,
        // counts as still answering. Only a failed connection counts as gone.
        for (var i = 0; i < 50; i++, await Task.Delay(200))
        {
            try { using var _ = await S.Http.GetAsync(url); }
            catch (HttpRequestException) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Reads a JSON array of strings into a list. A missing array throws.
    /// </summary>
    private static List<string> Strings(JsonNode? array) => array!.AsArray().Select(n => n!.ToString()).ToList();
}
