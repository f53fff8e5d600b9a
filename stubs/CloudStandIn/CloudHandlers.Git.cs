// Stand-in for the product's cloud: the Gitea side of it (users' git passwords, creating and deleting the remote
// repositories that StandInRoutes.Git.cs serves).
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed partial class CloudHandlers
{
    partial void AddGitMethods()
    {
        // The password the user's git client sends as HTTP basic auth from now on (checked in StandInRoutes.Git.cs).
        _methods["UserManager.ResetUserGitPasswordAsync"] = (p, userId) => _store.Write(() =>
        {
            var user = User(p["UserId"]);
            if (!string.Equals(user["Id"]?.ToString(), userId, StringComparison.OrdinalIgnoreCase))
                throw new CloudUserException("You can only reset your own Git password.");
            var password = p["NewPassword"]?.ToString();
            if (string.IsNullOrWhiteSpace(password))
                return new JsonObject { ["Success"] = false, ["Message"] = "The new Git password is empty." };
            user["GitPassword"] = password;
            return Ok();
        });

        _methods["ProjectManager.CreateRemoteRepoAsync"] = (p, _) => _store.Write(() =>
        {
            var owner = p["Owner"]?.ToString();
            var name = p["RepoName"]?.ToString();
            User(p["UserId"]);
            if (!GitRemotes.IsValidName(owner) || !GitRemotes.IsValidName(name))
                return RepoResult(false, false, $"'{owner}/{name}' is not a valid repository name.");
            if (GitRemotes.Exists(owner!, name!))
                return RepoResult(false, true, $"The repository '{owner}/{name}' already exists.");
            GitRemotes.Create(owner!, name!, p["Description"]?.ToString() ?? string.Empty);
            return RepoResult(true, false, null, name);
        });

        _methods["ProjectManager.DeleteRemoteRepoAsync"] = (p, userId) => _store.Write(() =>
        {
            var owner = Workspace(p["WorkspaceId"], userId)["GiteaOrgName"]?.ToString() ?? string.Empty;
            var name = p["RepoName"]?.ToString();
            return GitRemotes.Delete(owner, name!)
                ? Ok()
                : new JsonObject { ["Success"] = false, ["Message"] = $"The repository '{owner}/{name}' was not found." };
        });
    }

    private static JsonObject RepoResult(bool success, bool alreadyExists, string? message, string? name = null) => new()
    {
        ["Success"] = success,
        ["AlreadyExists"] = alreadyExists,
        ["Message"] = message,
        ["Repository"] = name is null ? null : new JsonObject { ["Name"] = name },
    };
}
