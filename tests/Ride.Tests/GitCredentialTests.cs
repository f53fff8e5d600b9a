/*
 * Checks git password handling around PrepareLatestMainForLocalRunAsync. Each test makes its own
 * project with CreateLocalProject. It then either changes the user's git password in the cloud
 * directly, so the local one is refused, or points the local clone's origin at an address git
 * cannot connect to. It then runs the job and reads the stored password from cloud state to see
 * whether a reset happened. Project names differ per test because projects are looked up by name.
 */
using System.Text;
using System.Text.Json;
using Ride.Tests.Support;

namespace Ride.Tests;

/// <summary>
/// SourceControlEngine.WithValidGitPassword around a git job (PrepareLatestMainForLocalRunAsync on a project made by
/// CreateLocalProject): a password the git host refuses is reset through the cloud once and the job retried; a git
/// host that cannot be reached leaves the password alone.
/// </summary>
public class GitCredentialTests : IClassFixture<LocalStack>
{
    /// <summary>
    /// The workspace the projects are created in. IdeationJobsTests uses the same value.
    /// </summary>
    private const string WorkspaceId = "3b0c6a9e-5d1f-4c2a-8e7b-9f4d2c1a6e55";
    private readonly LocalStack _stack;

    public GitCredentialTests(LocalStack stack) => _stack = stack;

    [Fact]
    public async Task RefusedGitPassword_IsResetOnceAndTheJobGoesThrough()
    {
        var projectId = await CreateProjectAsync("git-reset");
        // Sets a new password through the cloud's user manager, so the password the local side
        // holds is no longer accepted.
        await SetCloudGitPasswordAsync("changed-elsewhere");

        var result = await _stack.InvokeJsonAsync("LocalProjectManager", "PrepareLatestMainForLocalRunAsync", new { ProjectId = projectId });

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        // The job succeeded and the stored password differs from the one set, so a reset happened.
        Assert.NotEqual("changed-elsewhere", await CloudGitPasswordAsync());
    }

    [Fact]
    public async Task UnreachableGitHost_FailsWithoutResettingThePassword()
    {
        var projectId = await CreateProjectAsync("git-offline");
        var before = await CloudGitPasswordAsync();
        // The local clone lives under the fixture's home at rIDE/Projects/<project name>.
        var root = Path.Combine(_stack.Home, "rIDE", "Projects", "git-offline");
        // Points origin at a local address this test expects git to fail to connect to.
        LocalStack.Run("git", "remote set-url origin http://127.0.0.1:9/git/ada-works/git-offline.git", root);

        var result = await _stack.InvokeJsonAsync("LocalProjectManager", "PrepareLatestMainForLocalRunAsync", new { ProjectId = projectId });

        Assert.False(result["Success"]!.GetValue<bool>());
        Assert.Contains("failed to connect", result["Message"]!.ToString());
        // A connection failure must not trigger a reset, so the stored password is unchanged.
        Assert.Equal(before, await CloudGitPasswordAsync());
    }

    private async Task<string> CreateProjectAsync(string name)
    {
        var created = await _stack.InvokeJsonAsync("LocalProjectManager", "CreateLocalProject",
            new { WorkspaceId, ProjectName = name, ProjectDescription = "git credentials" });
        Assert.True(created["Success"]!.GetValue<bool>(), created.ToJsonString());
        // The id is found by name in cloud state, which needs names to be unique within the
        // fixture.
        return (await _stack.CloudStateAsync())["Projects"]!.AsArray().First(p => p!["Name"]!.ToString() == name)!["Id"]!.ToString();
    }

    private async Task SetCloudGitPasswordAsync(string password)
    {
        // Calls the cloud's /api/invoke directly with the fixture's bearer token. Parameters is an
        // array holding the one argument object.
        var request = new HttpRequestMessage(HttpMethod.Post, _stack.CloudUrl + "/api/invoke")
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                ManagerName = "UserManager", MethodName = "ResetUserGitPasswordAsync",
                Parameters = new[] { new { UserId = LocalStack.UserId, NewPassword = password } },
            }), Encoding.UTF8, "application/json"),
        };
        request.Headers.Authorization = new("Bearer", _stack.Token);
        using var response = await _stack.Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Null when the user record has no GitPassword.
    /// </summary>
    private async Task<string?> CloudGitPasswordAsync() =>
        (await _stack.CloudStateAsync())["Users"]!.AsArray().First(u => u!["Email"]!.ToString() == LocalStack.UserEmail)!["GitPassword"]?.ToString();
}
