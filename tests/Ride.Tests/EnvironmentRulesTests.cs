/*
 * Checks environment rules through the shared LocalStack's invoke calls. It covers create refusals
 * for a bad name or role, for the five-environment limit and for an Azure name clash, then
 * delete-preflight blockers per credential and refused SKU moves. Each test builds its project
 * with EnvironmentKit and checks both the reply and the stored project or cloud state, to show a
 * refusal changed nothing. Project names carry each row's data, so theory rows in the shared
 * fixture do not work on the same project.
 */
using System.Net;
using System.Text.Json.Nodes;
using Ride.Tests.Support;

namespace Ride.Tests;

/// <summary>
/// The rules the environment jobs rest on, through /api/invoke: environment names and limits, the Azure name clash,
/// the delete preflight's blockers and the SKU transitions Azure resources may make.
/// </summary>
public class EnvironmentRulesTests : IClassFixture<LocalStack>
{
    private readonly LocalStack _stack;

    public EnvironmentRulesTests(LocalStack stack)
    {
        _stack = stack;
        EnvironmentKit.SignIn(stack);
    }

    [Theory]
    [InlineData("Staging environment 2", false, "Name must be 1–20 characters and contain only letters, numbers, spaces, and hyphens.")]
    [InlineData("Test", true, "Choose Test or Live.")]
    public async Task CreateEnvironmentStreamAsync_RefusesABadNameOrAMissingRole_BeforeAnythingIsMade(string name, bool versionFlow, string message)
    {
        // The name holds the flow and the trimmed name's length, so the two rows make different
        // projects.
        var project = await EnvironmentKit.ProjectAsync(_stack, $"Rules {(versionFlow ? "Versioned" : "Plain")} {name.Trim().Length}", "Azure", versionFlow);

        var progress = await EnvironmentKit.StreamAsync(_stack, "CreateEnvironmentStreamAsync", new { ProjectId = project["Id"], EnvironmentName = name });

        // The refusal is the only streamed item, so nothing ran before it.
        var last = Assert.Single(progress);
        Assert.False(last["Success"]!.GetValue<bool>());
        Assert.Equal(message, last["ErrorMessage"]!.ToString());
        // Nothing was stored, and no Azure resource id contains the project name.
        Assert.Empty((await ProjectHelpers.StoredAsync(_stack, project))["Environments"]!.AsArray());
        Assert.DoesNotContain((await _stack.CloudStateAsync())["Azure"]!["Resources"]!.AsArray(),
            r => r!["id"]!.ToString().Contains(project["Name"]!.ToString()));
    }

    [Fact]
    public async Task CreateEnvironmentAsync_RefusesANewEnvironmentPastTheLimit()
    {
        var project = await EnvironmentKit.ProjectAsync(_stack, "Full House", "Azure");
        // Five Ready environments reach the limit, so a sixth is refused.
        await ProjectHelpers.SetEnvironmentsAsync(_stack, project, Enumerable.Range(1, 5)
            .Select(i => new JsonObject { ["Name"] = $"Env {i}", ["LifecycleState"] = "Ready", ["ConfigValues"] = new JsonArray() }).ToArray());

        var progress = await EnvironmentKit.StreamAsync(_stack, "CreateEnvironmentAsync", new { ProjectId = project["Id"], EnvironmentName = "Env 6" });

        Assert.Equal("A project can have at most 5 environments.", Assert.Single(progress)["ErrorMessage"]!.ToString());
        // The stored list still has five entries, so the refusal added nothing.
        Assert.Equal(5, (await ProjectHelpers.StoredAsync(_stack, project))["Environments"]!.AsArray().Count);
    }

    [Fact]
    public async Task CreateEnvironmentStreamAsync_RefusesANameThatClashesInAzureOnATeamSetup()
    {
        var project = await EnvironmentKit.ProjectAsync(_stack, "Team Shop", "TeamSetup");
        // The existing "QA-1" is expected to clash with the requested "qa 1", though case and
        // space against hyphen differ. The refusal names the existing environment.
        await ProjectHelpers.SetEnvironmentsAsync(_stack, project, new JsonObject { ["Name"] = "QA-1", ["LifecycleState"] = "Ready", ["ConfigValues"] = new JsonArray() });

        var progress = await EnvironmentKit.StreamAsync(_stack, "CreateEnvironmentStreamAsync", new { ProjectId = project["Id"], EnvironmentName = "qa 1" });

        Assert.Contains("QA-1", Assert.Single(progress)["ErrorMessage"]!.ToString());
        Assert.Single((await ProjectHelpers.StoredAsync(_stack, project))["Environments"]!.AsArray());
    }

    [Theory]
    [InlineData(EnvironmentKit.SupabasePat, EnvironmentKit.AzureRefreshToken, null)]
    [InlineData(null, EnvironmentKit.AzureRefreshToken, "Supabase:PatMissing")]
    [InlineData("sbp_not_a_token_anyone_issued", EnvironmentKit.AzureRefreshToken, "Supabase:PatRejected")]
    [InlineData("sbp_ada_other_account_0123456789", EnvironmentKit.AzureRefreshToken, "Supabase:MissingOrganizationAccess")]
    [InlineData(EnvironmentKit.SupabasePat, null, "Azure:AzureRefreshTokenMissing")]
    [InlineData(EnvironmentKit.SupabasePat, "azure-refresh-revoked", "Azure:AzureAuthenticationRejected")]
    [InlineData(EnvironmentKit.SupabasePat, "azure-refresh-ada-reader", "Azure:AzurePermissionDenied")]
    [InlineData(null, null, "Supabase:PatMissing,Azure:AzureRefreshTokenMissing")]
    public async Task PreflightDeleteEnvironmentAsync_NamesEveryCredentialThatCannotDeleteTheResources(string? pat, string? azureRefreshToken, string? blockers)
    {
        // The project name holds the credential lengths (0 for null) to tell the rows apart. The
        // project is made before signing in again.
        var project = await EnvironmentKit.ProjectWithEnvironmentAsync(_stack, $"Preflight {pat?.Length ?? 0} {azureRefreshToken?.Length ?? 0}", "Azure");
        // Signs in again with the row's credentials, which only the preflight call uses. A null
        // leaves that credential missing.
        EnvironmentKit.SignIn(_stack, pat, azureRefreshToken);

        var result = await _stack.InvokeJsonAsync("LocalProjectManager", "PreflightDeleteEnvironmentAsync", new { ProjectId = project["Id"], EnvironmentName = "staging" });

        // Each blocker becomes "Provider:Reason". The expected list splits on commas, and null
        // means no blockers. The last row shows order matters: the Supabase blocker comes before
        // the Azure one.
        var found = result["Blockers"]!.AsArray().Select(b => $"{b!["Provider"]}:{b["Reason"]}").ToList();
        Assert.Equal(blockers?.Split(',') ?? [], found);
        // CanDelete must be true exactly when there are no blockers.
        Assert.Equal(blockers is null, result["CanDelete"]!.GetValue<bool>());
    }

    [Theory]
    [InlineData("static", "S1")]
    [InlineData("appserver", "Y1")]
    [InlineData("database", "B1")]
    public async Task UpdateEnvironmentResourceSkuAsync_RefusesASkuTheResourceCannotMoveTo(string key, string sku)
    {
        var project = await EnvironmentKit.ProjectWithEnvironmentAsync(_stack, $"Sku {key} {sku}", "Azure");

        // The raw response is read, because a refused SKU comes back as an HTTP error, not as a
        // JSON result.
        using var response = await _stack.InvokeAsync("LocalProjectManager", "UpdateEnvironmentResourceSkuAsync",
            new { ProjectId = project["Id"], EnvironmentName = "Staging", ResourceKey = key, Sku = sku });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        var state = await _stack.CloudStateAsync();
        var environment = EnvironmentKit.Environment(state, project, "Staging");
        // The stored plan stays B1 and the static web app stays Free after each refused move:
        // static to S1, app server to Y1, database to B1.
        Assert.Equal(["B1", "Free"], [environment["AzureAppServicePlanSku"]!.ToString(), environment["AzureStaticWebAppSku"]!.ToString()]);
        // Every cloud resource of this project that has a sku still has B1 or Free, so no partial
        // change reached Azure.
        Assert.All(state["Azure"]!["Resources"]!.AsArray().Where(r => r!["id"]!.ToString().Contains(project["Name"]!.ToString()) && r["sku"] is not null),
            r => Assert.Contains(r!["sku"]!["name"]!.ToString(), new[] { "B1", "Free" }));
    }
}
