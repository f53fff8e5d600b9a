/*
 * Runs the real CloudStandIn and App.Local builds as child processes and gives tests an HTTP
 * client and a bearer token for them. The order in InitializeAsync matters. First it links node,
 * npm and npx into Home. Then it starts CloudStandIn and waits for it to answer, starts App.Local
 * pointed at CloudStandIn's URLs and waits for it, and finally signs in for a token. CloudSettings
 * and LocalSettings are read only while starting the processes, so they must be filled before
 * InitializeAsync. DisposeAsync kills both process trees and removes Home.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ride.Tests.Support;

/// <summary>
/// The cloud stand-in and App.Local, started as processes the way the README starts them, on free loopback ports,
/// with HOME set to a folder made for the run. Share one per test class through IClassFixture.
/// </summary>
public sealed class LocalStack : IAsyncLifetime
{
    public static readonly string RepoRoot = FindRepoRoot();
    public const string UserEmail = "ada@example.test";
    public static readonly Guid UserId = Guid.Parse("7d3f5a52-3f43-4a43-9c1e-2b7a1f0c9a11");

    private readonly List<Process> _processes = [];
    /// <summary>
    /// Created when the object is built, so a fixture can write files such as a seed file into it
    /// before InitializeAsync runs.
    /// </summary>
    public string Home { get; } = Directory.CreateTempSubdirectory("ride-home-").FullName;
    public string CloudUrl { get; private set; } = string.Empty;
    public string LocalUrl { get; private set; } = string.Empty;
    public string Token { get; private set; } = string.Empty;
    /// <summary>
    /// One client serves every request in the run, with a long timeout so that slow invoke calls
    /// are not cut off.
    /// </summary>
    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Extra settings for App.Local, as command-line configuration (key=value).</summary>
    public Dictionary<string, string> LocalSettings { get; } = new();

    /// <summary>Extra settings for the cloud stand-in (e.g. CloudStandIn:SeedFile), as command-line configuration.</summary>
    public Dictionary<string, string> CloudSettings { get; } = new();

    public async Task InitializeAsync()
    {
        // Node is linked only when it is found on PATH. The link goes under
        // Tools/node/node-<output of --version>/bin inside Home.
        var node = Which("node");
        if (node is not null)
        {
            var version = Run(node, "--version").Trim();
            var bin = Directory.CreateDirectory(Path.Combine(Home, "Tools", "node", "node-" + version, "bin")).FullName;
            File.CreateSymbolicLink(Path.Combine(bin, "node"), node);
            // The bundled layout has npm and npx beside node (App.Local runs them from there).
            foreach (var tool in new[] { "npm", "npx" })
                if (Which(tool) is { } path)
                    File.CreateSymbolicLink(Path.Combine(bin, tool), path);
        }

        var cloudPort = FreePort();
        CloudUrl = $"http://127.0.0.1:{cloudPort}";
        // Git remotes are placed under Home, so they are deleted along with the run's folder.
        Start("stubs/CloudStandIn", "CloudStandIn.dll", [$"--urls={CloudUrl}", $"--CloudStandIn:GitRoot={Path.Combine(Home, "git-remotes")}",
            .. CloudSettings.Select(s => $"--{s.Key}={s.Value}")]);
        await WaitForAsync(CloudUrl + "/stand-in/state");

        var localPort = FreePort();
        LocalUrl = $"http://127.0.0.1:{localPort}";
        var args = new List<string>
        {
            $"--urls={LocalUrl}", $"--LocalAppConfiguration:CloudApiUrl={CloudUrl}",
            $"--LocalAppConfiguration:GiteaHostUrl={CloudUrl}/git",
            $"--LocalAppConfiguration:SupabaseApiUrl={CloudUrl}/supabase",
            $"--LocalAppConfiguration:AzureManagementUrl={CloudUrl}/arm",
            $"--LocalAppConfiguration:AzureAuthorityUrl={CloudUrl}/login",
            $"--LocalAppConfiguration:NugetSearchUrl={CloudUrl}/nuget/query",
            $"--LocalAppConfiguration:ShadcnRegistryUrl={CloudUrl}/shadcn",
            $"--LocalAppConfiguration:NpmRegistryUrl={CloudUrl}/npm",
            // The stand-in's Supabase projects are healthy at once; nothing needs to settle.
            "--LocalAppConfiguration:SupabaseHealthySettleSeconds=0",
        };
        // These come after the defaults. With command-line configuration the last value for a key
        // wins, so a test can override any default above.
        args.AddRange(LocalSettings.Select(s => $"--{s.Key}={s.Value}"));
        Start("006_AppLocal", "App.Local.dll", args.ToArray());
        // App.Local counts as up once an empty POST to /api/invoke returns 400: the server is
        // answering, and an empty body is not a valid call.
        await WaitForAsync(LocalUrl + "/api/invoke", HttpStatusCode.BadRequest);

        var signIn = await Http.PostAsJsonAsync(CloudUrl + "/api/auth/sign-in", new { Email = UserEmail, Password = "local-pass" });
        Token = JsonNode.Parse(await signIn.Content.ReadAsStringAsync())!["Token"]!.ToString();
    }

    public Task<HttpResponseMessage> InvokeAsync(string manager, string method, params object?[] parameters) =>
        InvokeAsync(Token, manager, method, parameters);

    /// <summary>
    /// With a null token, no Authorization header is sent, which allows unauthenticated calls.
    /// ResponseHeadersRead returns as soon as the headers arrive, so the caller owns the response
    /// and must dispose it.
    /// </summary>
    public Task<HttpResponseMessage> InvokeAsync(string? token, string manager, string method, params object?[] parameters)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, LocalUrl + "/api/invoke")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new { ManagerName = manager, MethodName = method, Parameters = parameters }),
                Encoding.UTF8, "application/json"),
        };
        if (token is not null)
            request.Headers.Authorization = new("Bearer", token);
        return Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
    }

    /// <summary>Invokes and reads the JSON result, failing with the body when the status is not 200.</summary>
    public async Task<JsonNode> InvokeJsonAsync(string manager, string method, params object?[] parameters)
    {
        using var response = await InvokeAsync(manager, method, parameters);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{manager}.{method}: {(int)response.StatusCode} {body}");
        return JsonNode.Parse(body)!;
    }

    /// <summary>What the cloud stand-in holds now.</summary>
    public async Task<JsonNode> CloudStateAsync() => JsonNode.Parse(await Http.GetStringAsync(CloudUrl + "/stand-in/state"))!;

    public Task DisposeAsync()
    {
        foreach (var process in _processes)
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored so the other processes are still stopped.
            try { process.Kill(entireProcessTree: true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        }
        Http.Dispose();
        // Failures to delete files that are still locked or not writable are ignored, so they do
        // not fail the test run.
        try { Directory.Delete(Home, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return Task.CompletedTask;
    }

    private void Start(string project, string dll, params string[] args)
    {
        var folder = Path.Combine(RepoRoot, project);
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        // Runs the prebuilt Debug net10.0 dll, so both projects must be built before the tests
        // run.
        psi.ArgumentList.Add(Path.Combine(folder, "bin", "Debug", "net10.0", dll));
        foreach (var a in args) psi.ArgumentList.Add(a);
        // HOME and DOTNET_CLI_HOME are redirected to keep the children's user state inside Home.
        // NUGET_PACKAGES is pinned because moving HOME would otherwise move the default package
        // cache into the empty Home.
        psi.Environment["HOME"] = Home;
        psi.Environment["DOTNET_CLI_HOME"] = Home;
        psi.Environment["NUGET_PACKAGES"] = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
        var process = Process.Start(psi)!;
        // The output is read and thrown away so the children never block on full pipes.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    private async Task WaitForAsync(string url, HttpStatusCode expected = HttpStatusCode.OK)
    {
        // 300 tries with 100 ms between them, which is roughly 30 seconds plus the time the
        // requests take.
        for (var i = 0; i < 300; i++)
        {
            try
            {
                using var response = url.EndsWith("/api/invoke")
                    ? await Http.PostAsync(url, new StringContent("{}", Encoding.UTF8, "application/json"))
                    : await Http.GetAsync(url);
                // Any other status, or a refused connection, means the server is not ready yet and
                // the loop keeps trying.
                if (response.StatusCode == expected) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        throw new TimeoutException(url + " did not answer.");
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system choose a free port. Disposing the listener releases it
        // for the child process to bind.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Splits PATH on ':' and returns the first folder that holds a file of that name, or null.
    /// </summary>
    private static string? Which(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(':')
            .Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);

    public static string Run(string exe, string args, string? workingDirectory = null)
    {
        var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workingDirectory ?? RepoRoot };
        using var process = Process.Start(psi)!;
        // Standard output is read to the end first and standard error is appended after it. The
        // caller gets both as one string.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries' folder until it reaches the folder that holds Ride.sln.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Ride.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Ride.sln not found above the test folder.");
    }
}
