/*
 * Runs LocalProjectManager environment jobs over the stack's invoke endpoint, then checks the
 * cloud state the stack reports: environment records, Azure resources, Supabase projects, secrets
 * and deployment runs. EnvironmentKit supplies the shared steps. The constructor's SignIn writes
 * provider tokens into the secure store before each test, ProjectAsync and
 * ProjectWithEnvironmentAsync build projects, and StreamAsync reads newline-delimited progress
 * items. Environment and SupabaseProject look records up in a state snapshot. The class fixture
 * shares one LocalStack, so each test uses its own project name to keep lookups unique.
 */
using System.Text.Json.Nodes;
using Ride.Tests.Support;

namespace Ride.Tests;

/// <summary>
/// The environment jobs of LocalProjectManager through App.Local's /api/invoke, on projects made with CreateLocalProject,
/// against the cloud, Supabase and Azure stand-ins, reading the streamed progress and what the stand-ins keep.
/// </summary>
public class EnvironmentJobsTests : IClassFixture<LocalStack>
{
    /// <summary>
    /// One LocalStack per class, shared by every test here through IClassFixture.
    /// </summary>
    private readonly LocalStack _stack;

    public EnvironmentJobsTests(LocalStack stack)
    {
        _stack = stack;
        // Runs before every test and rewrites the secure store with both tokens, so the test that
        // removes the Supabase token does not affect the next one.
        EnvironmentKit.SignIn(stack);
    }

    /// <summary>
    /// Each provider goes through a different create method, and both runs must end with a Ready
    /// environment, its hosting resources and a Supabase project.
    /// </summary>
    [Theory]
    [InlineData("Azure", "CreateEnvironmentAsync")]
    [InlineData("ZensaVexCloud", "CreateEnvironmentStreamAsync")]
    public async Task CreateEnvironment_ProvisionsHostingAndDatabase_AndMarksItReady(string provider, string method)
    {
        var project = await EnvironmentKit.ProjectAsync(_stack, $"{provider} Shop", provider);

        var progress = await EnvironmentKit.StreamAsync(_stack, method, new { ProjectId = project["Id"], EnvironmentName = "Staging" });

        EnvironmentKit.AssertSucceeded(progress);
        var state = await _stack.CloudStateAsync();
        var environment = EnvironmentKit.Environment(state, project, "Staging");
        Assert.Equal("Ready", environment["LifecycleState"]!.ToString());
        var siteUrl = provider == "Azure"
            ? environment["AzureStaticWebAppUrl"]!.ToString()
            : "https://" + environment["ZensaVexCloudDomainName"];
        if (provider == "Azure")
        {
            // Resource ids are collected so that the plan, the app service and the static site can
            // each be found by full id or by id suffix.
            var resources = state["Azure"]!["Resources"]!.AsArray().Select(r => r!["id"]!.ToString()).ToList();
            Assert.Contains(environment["AzureAppServicePlanId"]!.ToString(), resources);
            Assert.Contains(resources, id => id.EndsWith("/sites/" + environment["AzureAppServiceName"]));
            Assert.Contains(resources, id => id.EndsWith("/staticSites/" + environment["AzureStaticWebAppName"]));
            Assert.NotNull(environment["AzureAppServicePublishProfileId"]);
        }
        else
            Assert.Equal("m-", environment["ZensaVexCloudMachineId"]!.ToString()[..2]);

        var supabase = EnvironmentKit.SupabaseProject(state, environment);
        Assert.Equal(siteUrl, supabase["auth"]!["site_url"]!.ToString());
        // The database password and the secret key are kept as secrets; the environment holds blank secret rows.
        foreach (var secret in new[] { "SupabaseDatabasePassword", "SupabaseSecretKey" })
        {
            // Single fails if the secret row is missing or duplicated; its Value must be blank and
            // its SecretId must point at a stored project secret.
            var row = environment["ConfigValues"]!.AsArray().Single(c => c!["Name"]!.ToString() == secret)!;
            Assert.True(row["IsSecret"]!.GetValue<bool>());
            Assert.Equal(string.Empty, row["Value"]!.ToString());
            Assert.Contains(state["ProjectSecrets"]!.AsArray(), s => s!["Id"]!.ToString() == row["SecretId"]!.ToString());
        }
    }

    [Fact]
    public async Task CreateEnvironmentStreamAsync_InVersionFlow_CompleteDevelopmentEnvironmentSetupAsync_MakesTheTestEnvironmentReady()
    {
        // In the version flow a Development environment stops at ReadyForConfiguration and needs a
        // second call to become Ready.
        var project = await EnvironmentKit.ProjectAsync(_stack, "Versioned Notes", "Azure", versionFlow: true);

        var progress = await EnvironmentKit.StreamAsync(_stack, "CreateEnvironmentStreamAsync",
            new { ProjectId = project["Id"], EnvironmentName = "Test", Role = "Development" });
        EnvironmentKit.AssertSucceeded(progress);
        var state = await _stack.CloudStateAsync();
        // No provisioning operation may still be pending once the stream has completed.
        Assert.Empty(state["VersionProvisioningOperations"]!.AsArray());
        Assert.Equal("ReadyForConfiguration", EnvironmentKit.Environment(state, project, "Test")["LifecycleState"]!.ToString());

        // This second step finishes setup; afterwards the stored publishable key must match a
        // Supabase API key named RIDE.
        var result = await _stack.InvokeJsonAsync("LocalProjectManager", "CompleteDevelopmentEnvironmentSetupAsync",
            new { ProjectId = project["Id"], EnvironmentName = "Test" });

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        state = await _stack.CloudStateAsync();
        var environment = EnvironmentKit.Environment(state, project, "Test");
        Assert.Equal("Ready", environment["LifecycleState"]!.ToString());
        var publishable = environment["ConfigValues"]!.AsArray().Single(c => c!["Name"]!.ToString() == "SupabasePublishableKey")!;
        Assert.Contains(EnvironmentKit.SupabaseProject(state, environment)["api_keys"]!.AsArray(),
            k => k!["api_key"]!.ToString() == publishable["Value"]!.ToString() && k["name"]!.ToString() == "RIDE");
    }

    /// <summary>
    /// Each ResourceKey maps to one Azure resource type and one environment field: appserver to the
    /// serverfarms plan, static to the static site.
    /// </summary>
    [Theory]
    [InlineData("appserver", "S1", "serverfarms", "AzureAppServicePlanSku")]
    [InlineData("static", "Standard", "staticSites", "AzureStaticWebAppSku")]
    public async Task UpdateEnvironmentResourceSkuAsync_ResizesTheResourceInAzureAndSavesTheSku(string key, string sku, string type, string field)
    {
        var project = await EnvironmentKit.ProjectWithEnvironmentAsync(_stack, "Resize Shop " + key, "Azure");

        var result = await _stack.InvokeJsonAsync("LocalProjectManager", "UpdateEnvironmentResourceSkuAsync",
            new { ProjectId = project["Id"], EnvironmentName = "Staging", ResourceKey = key, Sku = sku });

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        var state = await _stack.CloudStateAsync();
        Assert.Equal(sku, EnvironmentKit.Environment(state, project, "Staging")[field]!.ToString());
        // Single requires exactly one resource of that type whose id contains the project's Name,
        // so each case finds only its own project's plan or site.
        var resource = state["Azure"]!["Resources"]!.AsArray().Single(r =>
            r!["type"]!.ToString() == "Microsoft.Web/" + type && r["id"]!.ToString().Contains(project["Name"]!.ToString()))!;
        Assert.Equal(sku, resource["sku"]!["name"]!.ToString());
    }

    [Fact]
    public async Task AddMissingSupabaseKeysAsync_AddsThePublishableAndSecretKeysOnce()
    {
        var project = await EnvironmentKit.ProjectWithEnvironmentAsync(_stack, "Keys Shop", "ZensaVexCloud");
        // An environment stored before its keys existed.
        var stored = await ProjectHelpers.StoredAsync(_stack, project);
        var environment = stored["Environments"]![0]!.AsObject();
        var rows = environment["ConfigValues"]!.AsArray();
        // ToList takes the matches before any Remove, so the array is not changed while Where is
        // still reading it.
        foreach (var row in rows.Where(r => r!["Name"]!.ToString() is "SupabaseSecretKey" or "SupabasePublishableKey").ToList())
            rows.Remove(row);
        // DeepClone detaches the edited environment from the stored document, since a JsonNode can
        // have only one parent.
        await ProjectHelpers.SetEnvironmentsAsync(_stack, project, (JsonObject)environment.DeepClone());

        // Called twice in a row: the first call adds the keys and the second finds none missing,
        // so repeating the job adds nothing.
        var first = await _stack.InvokeJsonAsync("LocalProjectManager", "AddMissingSupabaseKeysAsync", new { ProjectId = project["Id"], EnvironmentName = "Staging" });
        var second = await _stack.InvokeJsonAsync("LocalProjectManager", "AddMissingSupabaseKeysAsync", new { ProjectId = project["Id"], EnvironmentName = "Staging" });

        Assert.Equal("Supabase keys added.", first["Message"]!.ToString());
        Assert.Equal("No Supabase keys to add.", second["Message"]!.ToString());
        var state = await _stack.CloudStateAsync();
        var saved = EnvironmentKit.Environment(state, project, "Staging")["ConfigValues"]!.AsArray();
        Assert.StartsWith("sb_publishable_", saved.Single(c => c!["Name"]!.ToString() == "SupabasePublishableKey")!["Value"]!.ToString());
        Assert.True(saved.Single(c => c!["Name"]!.ToString() == "SupabaseSecretKey")!["IsSecret"]!.GetValue<bool>());
    }

    [Fact]
    public async Task ConfigureSupabaseAuthForEnvironmentCustomDomainAsync_PointsAuthAtTheDomainAndTheHostedAddress()
    {
        var project = await EnvironmentKit.ProjectWithEnvironmentAsync(_stack, "Domain Shop", "ZensaVexCloud");

        // The custom domain becomes the auth site URL, and the allow list puts the hosted domain
        // after it, separated by a comma.
        var result = await _stack.InvokeJsonAsync("LocalProjectManager", "ConfigureSupabaseAuthForEnvironmentCustomDomainAsync",
            new { ProjectId = project["Id"], EnvironmentName = "Staging", CustomDomain = "shop.example.test" });

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        var state = await _stack.CloudStateAsync();
        var environment = EnvironmentKit.Environment(state, project, "Staging");
        var auth = EnvironmentKit.SupabaseProject(state, environment)["auth"]!;
        Assert.Equal("https://shop.example.test", auth["site_url"]!.ToString());
        Assert.Equal($"https://shop.example.test,https://{environment["ZensaVexCloudDomainName"]}", auth["uri_allow_list"]!.ToString());
    }

    [Fact]
    public async Task DeployEnvironmentProgressOverAnnotatedPushAsync_FollowsTheRunFromTheQueueToSuccess()
    {
        var project = await EnvironmentKit.ProjectWithEnvironmentAsync(_stack, "Deploy Shop", "ZensaVexCloud");
        // The HEAD commit of the local project folder under rIDE/Projects is the one the deploy
        // must follow and then record on the environment.
        var pushed = LocalStack.Run("git", "rev-parse HEAD", Path.Combine(_stack.Home, "rIDE", "Projects", project["Name"]!.ToString())).Trim();

        // TaskId is a fresh Guid and RequestId a fixed tag; ExpectedCommitSha ties the run to the
        // pushed commit.
        var progress = await EnvironmentKit.StreamAsync(_stack, "DeployEnvironmentProgressOverAnnotatedPushAsync",
            new { ProjectId = project["Id"], EnvironmentName = "Staging", TaskId = Guid.NewGuid(), ExpectedCommitSha = pushed, RequestId = "deploy-1" });

        EnvironmentKit.AssertSucceeded(progress);
        // The last step name of each progress item, deduplicated in first-seen order, must be
        // exactly this sequence.
        var stepNames = progress.Select(p => p["Steps"]!.AsArray().Last()!["StepName"]!.ToString()).Distinct().ToList();
        Assert.Equal(["Starting deployment", "Deploying", "Waiting for a build machine"], stepNames);
        var state = await _stack.CloudStateAsync();
        Assert.Equal("success", state["DeploymentRuns"]!.AsArray().Last()!["Status"]!.ToString());
        Assert.Equal(pushed, EnvironmentKit.Environment(state, project, "Staging")["CommitSha"]!.ToString());
    }

    [Fact]
    public async Task PreflightDeleteEnvironmentAsync_AllowsIt_DeleteEnvironmentAsync_RemovesResourcesAndTheRecord()
    {
        var project = await EnvironmentKit.ProjectWithEnvironmentAsync(_stack, "Delete Shop", "Azure");
        var before = await _stack.CloudStateAsync();
        var environment = EnvironmentKit.Environment(before, project, "Staging");
        // Kept now because the environment record is gone after the delete.
        var supabaseRef = environment["SupabaseProjectRef"]!.ToString();

        var preflight = await _stack.InvokeJsonAsync("LocalProjectManager", "PreflightDeleteEnvironmentAsync", new { ProjectId = project["Id"], EnvironmentName = "Staging" });
        Assert.True(preflight["CanDelete"]!.GetValue<bool>(), preflight.ToJsonString());
        // The preflight must name both providers as required, since this Azure environment holds
        // both Supabase and Azure resources.
        Assert.True(preflight["SupabaseRequired"]!.GetValue<bool>() && preflight["AzureRequired"]!.GetValue<bool>());

        var progress = await EnvironmentKit.StreamAsync(_stack, "DeleteEnvironmentAsync", new { ProjectId = project["Id"], EnvironmentName = "Staging" });

        Assert.True(progress[^1]["Completed"]!.GetValue<bool>(), progress[^1].ToJsonString());
        // The ?. lets items without an ErrorMessage pass; any item with a non-null message fails
        // the test.
        Assert.All(progress, p => Assert.Null(p["ErrorMessage"]?.GetValue<string>()));
        var state = await _stack.CloudStateAsync();
        Assert.Empty((await ProjectHelpers.StoredAsync(_stack, project))["Environments"]!.AsArray());
        Assert.DoesNotContain(state["Supabase"]!["Projects"]!.AsArray(), p => p!["ref"]!.ToString() == supabaseRef);
        // The project's resource group held only this environment, so it went too.
        Assert.DoesNotContain(state["Azure"]!["Resources"]!.AsArray(), r => r!["id"]!.ToString().Contains("/resourceGroups/rg-delete-shop"));
    }

    [Fact]
    public async Task DeleteEnvironmentAsync_WithoutASupabaseToken_StopsAtThePreflightAndKeepsEverything()
    {
        var project = await EnvironmentKit.ProjectWithEnvironmentAsync(_stack, "Kept Shop", "ZensaVexCloud");
        // Rewrites the secure store with only the Azure token, so the delete must stop at its
        // Supabase check.
        EnvironmentKit.SignIn(_stack, supabasePat: null);

        var progress = await EnvironmentKit.StreamAsync(_stack, "DeleteEnvironmentAsync", new { ProjectId = project["Id"], EnvironmentName = "Staging" });

        var last = progress[^1];
        // The final item is not Completed and has SupabaseTokenExpired set, and the checks below
        // require the machine and the Supabase project to still exist.
        Assert.False(last["Completed"]!.GetValue<bool>());
        Assert.True(last["SupabaseTokenExpired"]!.GetValue<bool>());
        Assert.StartsWith("No Supabase personal access token is stored", last["ErrorMessage"]!.ToString());
        var state = await _stack.CloudStateAsync();
        var environment = EnvironmentKit.Environment(state, project, "Staging");
        Assert.False(string.IsNullOrEmpty(environment["ZensaVexCloudMachineId"]?.ToString()));
        Assert.NotNull(EnvironmentKit.SupabaseProject(state, environment));
    }
}

/// <summary>What the environment tests share: sign-in secrets on this computer, projects, streams and lookups.</summary>
internal static class EnvironmentKit
{
    /// <summary>
    /// Fixed token values that SignIn writes; AzureTenantId also forms part of the key under which
    /// the Azure refresh token is stored.
    /// </summary>
    public const string SupabasePat = "sbp_ada_local_0123456789abcdef";
    public const string AzureTenantId = "5f1c2d3e-4b5a-4c6d-8e7f-0a1b2c3d4e5f";
    public const string AzureRefreshToken = "azure-refresh-ada-local";

    /// <summary>
    /// Writes the tokens a user who connected Supabase and Azure has in App.Local's secure store
    /// (~/.ride/secure-storage.json on Linux); a null leaves that one out.
    /// </summary>
    public static void SignIn(LocalStack stack, string? supabasePat = SupabasePat, string? azureRefreshToken = AzureRefreshToken)
    {
        // Keys are scoped by user id, and the Azure key also by tenant id; the Supabase entry
        // holds a JSON string with a Pat field, not a nested object.
        var user = LocalStack.UserId.ToString();
        var values = new JsonObject();
        if (supabasePat is not null)
            values[$"{user}:SupabaseToken"] = new JsonObject { ["Pat"] = supabasePat }.ToJsonString();
        if (azureRefreshToken is not null)
            values[$"{user}:AzureRefreshToken:{AzureTenantId}"] = azureRefreshToken;
        // CreateDirectory returns the folder even if it already exists, and WriteAllText replaces
        // the whole file, so each call sets the store to exactly these values.
        var folder = Directory.CreateDirectory(Path.Combine(stack.Home, ".ride"));
        File.WriteAllText(Path.Combine(folder.FullName, "secure-storage.json"), values.ToJsonString());
    }

    /// <summary>A project made with CreateLocalProject, hosted by the given provider.</summary>
    public static async Task<JsonObject> ProjectAsync(LocalStack stack, string name, string provider, bool versionFlow = false)
    {
        var (project, _) = await ProjectHelpers.CreateAsync(stack, name, versionFlow: versionFlow);
        // The provider is set through the cloud ProjectManager after creation; the second value
        // returned by CreateAsync is ignored.
        await ProjectHelpers.CloudAsync(stack, "ProjectManager", "UpdateProjectInfo", new { Id = project["Id"], DeploymentProvider = provider });
        return project;
    }

    /// <summary>A project with a ready environment "Staging" that CreateEnvironmentAsync made.</summary>
    public static async Task<JsonObject> ProjectWithEnvironmentAsync(LocalStack stack, string name, string provider)
    {
        var project = await ProjectAsync(stack, name, provider);
        // Fails the calling test right away if the create does not finish successfully, so later
        // steps never run on a half-made environment.
        AssertSucceeded(await StreamAsync(stack, "CreateEnvironmentAsync", new { ProjectId = project["Id"], EnvironmentName = "Staging" }));
        return project;
    }

    /// <summary>Every item of a LocalProjectManager stream; an "ERROR:" line fails the test.</summary>
    public static async Task<List<JsonNode>> StreamAsync(LocalStack stack, string method, object parameter)
    {
        // The body is read in full, so the stream is checked only after the job has ended.
        using var response = await stack.InvokeAsync("LocalProjectManager", method, parameter);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        // Each non-empty line is one JSON progress item; an ERROR: line fails the assertion before
        // any parse, giving a readable message instead of a JSON error.
        var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.DoesNotContain(lines, l => l.StartsWith("ERROR:"));
        return lines.Select(l => JsonNode.Parse(l)!).ToList();
    }

    public static void AssertSucceeded(List<JsonNode> progress)
    {
        // Only the last item may be Completed, and it must also report Success; every earlier item
        // must have Completed set to false.
        var last = progress[^1];
        Assert.True(last["Completed"]!.GetValue<bool>() && last["Success"]!.GetValue<bool>(), last.ToJsonString());
        Assert.All(progress.Take(progress.Count - 1), p => Assert.False(p["Completed"]!.GetValue<bool>()));
    }

    /// <summary>
    /// Single fails unless exactly one project has that Id and exactly one environment has that
    /// name; OfType skips entries that are not objects.
    /// </summary>
    public static JsonObject Environment(JsonNode state, JsonNode project, string name) =>
        state["Projects"]!.AsArray().Single(p => p!["Id"]!.ToString() == project["Id"]!.ToString())!["Environments"]!.AsArray()
            .OfType<JsonObject>().Single(e => e["Name"]!.ToString() == name);

    /// <summary>
    /// Matches on the environment's SupabaseProjectRef; Single throws if no Supabase project has
    /// that ref, so the NotNull check in the delete test can only pass when the project exists.
    /// </summary>
    public static JsonNode SupabaseProject(JsonNode state, JsonNode environment) =>
        state["Supabase"]!["Projects"]!.AsArray().Single(p => p!["ref"]!.ToString() == environment["SupabaseProjectRef"]!.ToString())!;
}
