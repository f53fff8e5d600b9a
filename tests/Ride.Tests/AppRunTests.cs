using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ride.Tests.Support;

namespace Ride.Tests;

/// <summary>
/// AppRunManager through /api/invoke on a project copied from the web starter kit into ~/rIDE/Projects: the run is
/// streamed as status snapshots (one JSON line each), read back with GetStatusAsync/GetLatestStatusAsync and stopped
/// with TurnOffAsync. The run does npm install in react-app and builds the back end with the dotnet SDK.
/// </summary>
public class AppRunTests : IClassFixture<LocalStack>
{
    private const string WorkspaceId = "3b0c6a9e-5d1f-4c2a-8e7b-9f4d2c1a6e55";
    private readonly LocalStack _stack;

    /// <summary>
    /// xUnit hands the same LocalStack to each test in the class, so a run left on by one test
    /// would make another project's start answer Conflict.
    /// </summary>
    public AppRunTests(LocalStack stack) => _stack = stack;

    [Fact]
    public async Task RunAndStreamStatus_WarnsAboutTheCertificate_ReachesRunning_AndTurnsOff()
    {
        const string name = "run-demo";
        var root = CopyStarterKit(name);
        var projectId = await CreateCloudProjectAsync(name);

        // No trusted development certificate in a new HOME: one warning snapshot, no run claimed.
        var warning = await ReadAllLinesAsync(await _stack.InvokeAsync("AppRunManager", "RunAndStreamStatusAsync",
            new { ProjectName = name, ProjectId = projectId }));
        // ReadAllLinesAsync reads to the end of the response, so a single line means the call
        // finished after the warning without starting a run.
        var only = Assert.Single(warning);
        Assert.True(only["RequiresDevCertificateTrustWarning"]!.GetValue<bool>());
        Assert.Null(only["RunId"]);

        // The test picks the run id itself so later snapshots and the TurnOffAsync call can be
        // matched against it.
        var runId = Guid.NewGuid().ToString();
        using var stream = await _stack.InvokeAsync("AppRunManager", "RunAndStreamStatusAsync",
            new { ProjectName = name, ProjectId = projectId, ClientRunId = runId, ContinueAfterDevCertificateWarning = true });
        Assert.Equal(HttpStatusCode.OK, stream.StatusCode);
        using var reader = new StreamReader(await stream.Content.ReadAsStreamAsync());
        // Stopping on Error as well as Running makes a failed start end the wait at once, with the
        // snapshot in the assertion message, instead of after the three-minute limit.
        var running = await ReadUntilAsync(reader, s => s["Overall"]!.ToString() is "Running" or "Error", TimeSpan.FromMinutes(3));
        Assert.True(running["Overall"]!.ToString() == "Running", running.ToJsonString());
        Assert.Equal(runId, running["RunId"]!.ToString());
        Assert.Equal(projectId, running["ProjectId"]!.ToString());

        var backendUrl = running["BackendUrl"]!.ToString();
        var frontendUrl = running["FrontendUrl"]!.ToString();
        Assert.Equal("ok", JsonNode.Parse(await _stack.Http.GetStringAsync(backendUrl + "/api/health"))!["status"]!.ToString());
        Assert.Contains("/src/main.ts", await _stack.Http.GetStringAsync(frontendUrl));
        // The front end is served with the back end's address.
        Assert.Contains(backendUrl, await _stack.Http.GetStringAsync(frontendUrl + "/src/main.ts"));

        // Status by project name (case-insensitive), the latest status, and another project's (off).
        Assert.Equal(runId, (await _stack.InvokeJsonAsync("AppRunManager", "GetStatusAsync", new { ProjectName = name.ToUpperInvariant() }))["RunId"]!.ToString());
        Assert.True((await _stack.InvokeJsonAsync("AppRunManager", "GetLatestStatusAsync"))["IsOn"]!.GetValue<bool>());
        Assert.Equal("Unset", (await _stack.InvokeJsonAsync("AppRunManager", "GetStatusAsync", new { ProjectName = "other" }))["Overall"]!.ToString());

        // One app at a time: another project's start is refused.
        using (var second = await _stack.InvokeAsync("AppRunManager", "RunAndStreamStatusAsync",
                   new { ProjectName = "other", ContinueAfterDevCertificateWarning = true }))
        {
            // The refusal is an HTTP 409 whose body starts with ERROR: instead of a stream of
            // snapshots.
            Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);
            Assert.StartsWith("ERROR: ", await second.Content.ReadAsStringAsync());
        }

        // A stop for another run id leaves this run on; its own id stops it and ends the stream.
        (await _stack.InvokeAsync("AppRunManager", "TurnOffAsync", new { RunId = "not-this-run" })).Dispose();
        Assert.True((await _stack.InvokeJsonAsync("AppRunManager", "GetLatestStatusAsync"))["IsOn"]!.GetValue<bool>());
        using (var off = await _stack.InvokeAsync("AppRunManager", "TurnOffAsync", new { RunId = runId }))
            Assert.Equal(HttpStatusCode.OK, off.StatusCode);
        // Starting from the Running snapshot means an empty tail fails the IsOn check; the loop
        // drains the stream, which must close after the matching TurnOffAsync.
        var last = running;
        while (await reader.ReadLineAsync() is { } line)
            last = JsonNode.Parse(line)!;
        Assert.False(last["IsOn"]!.GetValue<bool>());

        // No process may remain whose command line or working directory points into the project
        // folder.
        Assert.Empty(await ProcessesUnderAsync(root));
        await Assert.ThrowsAsync<HttpRequestException>(() => _stack.Http.GetStringAsync(backendUrl + "/api/health"));
    }

    [Fact]
    public async Task Run_OfAProjectWithoutItsFolder_ShowsTheMissingBackendAndTurnsOff()
    {
        // No folder is copied and no ProjectId is given, so the run has no back-end project to
        // build.
        using var stream = await _stack.InvokeAsync("AppRunManager", "RunAndStreamStatusAsync",
            new { ProjectName = "not-on-disk", ContinueAfterDevCertificateWarning = true });
        using var reader = new StreamReader(await stream.Content.ReadAsStreamAsync());

        var failed = await ReadUntilAsync(reader, s => s["Overall"]!.ToString() == "Error", TimeSpan.FromMinutes(1));

        // Exactly one problem is expected, aimed at the back end and naming the missing
        // Services/App.Api path under the project folder.
        var problem = Assert.Single(failed["Problems"]!.AsArray())!;
        Assert.Equal("Backend", problem["Target"]!.ToString());
        Assert.Contains(Path.Combine("not-on-disk", "Services", "App.Api"), problem["Message"]!.ToString());
        // An Error snapshot still has IsOn true: the run stays claimed until TurnOffAsync, here
        // sent without a RunId.
        Assert.True(failed["IsOn"]!.GetValue<bool>());
        (await _stack.InvokeAsync("AppRunManager", "TurnOffAsync")).Dispose();
        while (await reader.ReadLineAsync() is { } line)
            failed = JsonNode.Parse(line)!;
        Assert.False(failed["IsOn"]!.GetValue<bool>());
    }

    private string CopyStarterKit(string name)
    {
        var kit = Path.Combine(LocalStack.RepoRoot, "006_AppLocal", "StarterKits", "web");
        var root = Path.Combine(_stack.Home, "rIDE", "Projects", name);
        foreach (var file in Directory.EnumerateFiles(kit, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(kit, file);
            // Skipping by exact path segment keeps restored and built output out of the copy, so
            // the run installs and builds from source: react-app/node_modules/x.js is skipped, but
            // a folder named objects is copied.
            if (relative.Split(Path.DirectorySeparatorChar).Any(p => p is "node_modules" or "bin" or "obj"))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, relative))!);
            // File.Copy without overwrite throws if the target exists, so each project name can be
            // copied only once per home.
            File.Copy(file, Path.Combine(root, relative));
        }
        return root;
    }

    private async Task<string> CreateCloudProjectAsync(string name)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _stack.CloudUrl + "/api/invoke")
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                ManagerName = "ProjectManager", MethodName = "CreateNewProject",
                Parameters = new[] { new { WorkspaceId, Name = name } },
            }), Encoding.UTF8, "application/json"),
        };
        request.Headers.Authorization = new("Bearer", _stack.Token);
        using var response = await _stack.Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!["Project"]!["Id"]!.ToString();
    }

    /// <summary>
    /// Reads the whole body and disposes the response, so it suits only calls that end by
    /// themselves; empty entries, such as after a trailing newline, are dropped before parsing.
    /// </summary>
    private static async Task<List<JsonNode>> ReadAllLinesAsync(HttpResponseMessage response)
    {
        using (response)
            return (await response.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => JsonNode.Parse(l)!).ToList();
    }

    /// <summary>
    /// Returns the first snapshot that satisfies done and leaves the reader after it; when limit
    /// passes, ReadLineAsync throws OperationCanceledException, and if the stream ends first the
    /// last snapshot goes into the failure message.
    /// </summary>
    private static async Task<JsonNode> ReadUntilAsync(StreamReader reader, Func<JsonNode, bool> done, TimeSpan limit)
    {
        using var timeout = new CancellationTokenSource(limit);
        JsonNode? last = null;
        while (await reader.ReadLineAsync(timeout.Token) is { } line)
        {
            // Refusals arrive as ERROR: text, which is not JSON, so this check must come before
            // parsing.
            Assert.False(line.StartsWith("ERROR:"), line);
            last = JsonNode.Parse(line)!;
            if (done(last))
                return last;
        }
        throw new Xunit.Sdk.XunitException("The stream ended before the state was reached: " + last?.ToJsonString());
    }

    /// <summary>Processes whose command line or working directory lies in the folder, after a short grace.</summary>
    private static async Task<List<string>> ProcessesUnderAsync(string folder)
    {
        var found = new List<string>();
        // Up to twenty scans 500 ms apart, about ten seconds in all, give stopped processes time
        // to exit; the last scan's list is returned.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            found.Clear();
            foreach (var proc in Directory.EnumerateDirectories("/proc").Where(d => int.TryParse(Path.GetFileName(d), out _)))
            {
                // A process can exit between listing and reading, or deny access to its files;
                // such errors only skip that process.
                try
                {
                    // cmdline separates arguments with NUL characters, turned into spaces so
                    // Contains can match the folder path.
                    var cmd = File.ReadAllText(Path.Combine(proc, "cmdline")).Replace('\0', ' ');
                    var cwd = new DirectoryInfo(Path.Combine(proc, "cwd")).LinkTarget ?? string.Empty;
                    if (cmd.Contains(folder) || cwd.StartsWith(folder))
                        found.Add(Path.GetFileName(proc) + ": " + cmd);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            if (found.Count == 0)
                break;
            await Task.Delay(500);
        }
        return found;
    }
}
