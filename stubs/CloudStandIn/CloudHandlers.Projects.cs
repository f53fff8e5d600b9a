// Stand-in for the product's cloud: the WorkspaceManager, ProjectManager, ProjectVersionManager, SystemContextManager,
// UserManager and MigrationManager methods that project creation, deletion, versions and migrations call, kept in CloudStore.
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed partial class CloudHandlers
{
    /// <summary>The newest migration step a project can be at; new projects start there.</summary>
    private const int LatestProjectVersion = 30;

    partial void AddProjectMethods()
    {
        _store.Root["Workspaces"] ??= new JsonArray();
        _store.Root["SystemContexts"] ??= new JsonObject();

        _methods["WorkspaceManager.GetWorkspaceByIdAsync"] = (p, userId) =>
        {
            var workspace = Workspace(p["WorkspaceId"], userId);
            return new JsonObject
            {
                ["WorkspaceId"] = workspace["WorkspaceId"]!.DeepClone(),
                ["WorkspaceName"] = workspace["WorkspaceName"]?.DeepClone(),
                ["GiteaOrgName"] = workspace["GiteaOrgName"]?.DeepClone(),
                ["IsUserOwner"] = Same(workspace["OwnerUserId"], userId),
            };
        };
        _methods["WorkspaceManager.SetAzureSubscriptionOnWorkspaceAsync"] = (p, userId) => _store.Write(() =>
        {
            var workspace = Workspace(p["WorkspaceId"], userId);
            workspace["AzureSubscriptionId"] = p["AzureSubscriptionId"]?.DeepClone();
            workspace["AzureTenantId"] = p["AzureTenantId"]?.DeepClone();
            return Ok();
        });

        _methods["UserManager.GetUserInfoAsync"] = (_, userId) =>
        {
            var user = User(userId);
            return new JsonObject
            {
                ["Id"] = user["Id"]!.DeepClone(),
                ["Name"] = user["Name"]?.DeepClone(),
                ["Email"] = user["Email"]?.DeepClone(),
                ["GiteaUserName"] = user["GiteaUsername"]?.DeepClone(),
            };
        };

        _methods["ProjectManager.CreateNewProject"] = (p, userId) => _store.Write(() =>
        {
            var workspace = Workspace(p["WorkspaceId"], userId);
            var name = p["Name"]?.ToString();
            if (string.IsNullOrWhiteSpace(name))
                return Refused("A project name is required.");
            if (_store.Collection("Projects").OfType<JsonObject>().Any(o =>
                    Same(o["WorkspaceId"], workspace["WorkspaceId"]!.ToString()) && Same(o["Name"], name)))
                return Refused($"A project named '{name}' already exists in this workspace.");

            var project = new JsonObject
            {
                ["Id"] = Guid.NewGuid().ToString(),
                ["Name"] = name,
                ["UserFriendlyName"] = p["UserFriendlyName"]?.DeepClone(),
                ["Description"] = p["Description"]?.DeepClone(),
                ["GiteaRepoName"] = p["RepoName"]?.DeepClone(),
                ["GiteaRepoOwner"] = p["GiteaRepoOwner"]?.DeepClone(),
                ["ConfigValues"] = new JsonArray(),
                ["Environments"] = new JsonArray(),
                ["UseVersionFlow"] = p["UseVersionFlow"]?.GetValue<bool>() ?? false,
                ["WorkspaceId"] = workspace["WorkspaceId"]!.DeepClone(),
                ["IsDesktopElectronProject"] = p["IsDesktopElectronProject"]?.GetValue<bool>() ?? false,
                ["CreatedByUserId"] = userId,
                ["MigrationVersion"] = LatestProjectVersion,
                ["AppliedMigrations"] = new JsonArray(),
            };
            _store.Collection("Projects").Add(project);
            return new JsonObject { ["Success"] = true, ["Project"] = project.DeepClone() };
        });

        // The whole record the caller sends replaces the stored one, field by field: lists (Environments,
        // ConfigValues) are replaced, not merged, so an environment left out is removed. Fields only the cloud keeps
        // (workspace, migration version) stay.
        _methods["ProjectManager.UpdateProjectInfo"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["Id"]);
            foreach (var (key, value) in p.AsObject())
                if (key != "Id")
                    project[key] = value?.DeepClone();
            return Ok();
        });
        _methods["ProjectManager.UpdateProjectConfigValues"] = (p, _) => _store.Write(() =>
        {
            Project(p["ProjectId"])["ConfigValues"] = p["ConfigValues"]?.DeepClone() ?? new JsonArray();
            return Ok();
        });
        _methods["ProjectManager.GetProjectProvisioningInfoAsync"] = (p, userId) =>
        {
            var workspace = Workspace(Project(p["ProjectId"])["WorkspaceId"], userId);
            return new JsonObject
            {
                ["WorkspaceId"] = workspace["WorkspaceId"]!.DeepClone(),
                ["AzureSubscriptionId"] = workspace["AzureSubscriptionId"]?.DeepClone() ?? string.Empty,
                ["AzureTenantId"] = workspace["AzureTenantId"]?.DeepClone() ?? string.Empty,
                ["SupabaseOrganizationId"] = workspace["SupabaseOrganizationId"]?.DeepClone(),
            };
        };
        _methods["ProjectManager.GetProjectOverviewByIdAsync"] = (p, _) =>
        {
            var project = Project(p["ProjectId"]);
            return new JsonObject
            {
                ["Id"] = project["Id"]!.DeepClone(),
                ["WorkspaceId"] = project["WorkspaceId"]?.DeepClone(),
                ["UserFriendlyName"] = (project["UserFriendlyName"] ?? project["Name"])?.DeepClone(),
                ["Name"] = project["Name"]?.DeepClone(),
                ["Description"] = project["Description"]?.DeepClone(),
                ["Flavor"] = project["Flavor"]?.DeepClone(),
                ["UsesShadcnUi"] = project["UsesShadcnUi"]?.DeepClone(),
                ["InitialPlanningComplete"] = project["InitialPlanningComplete"]?.DeepClone() ?? false,
                ["InitialPlanningThreadId"] = project["InitialPlanningThreadId"]?.DeepClone(),
                ["UseVersionFlow"] = project["UseVersionFlow"]?.DeepClone() ?? false,
                ["VersionFlowBuildPath"] = project["VersionFlowBuildPath"]?.DeepClone() ?? "None",
            };
        };
        // The project record, its repository on the git host, its system context and its secrets go together.
        _methods["ProjectManager.DeleteProject"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var id = project["Id"]!.ToString();
            string? repoError = null;
            try
            {
                DeleteProjectRepository(project);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                repoError = ex.Message;
            }
            _store.Collection("Projects").Remove(project);
            _store.Root["SystemContexts"]!.AsObject().Remove(id);
            _store.Root["Secrets"]!.AsObject().Remove(id);
            return new JsonObject
            {
                ["Success"] = repoError is null,
                ["Message"] = repoError is null ? "Project deleted." : "Project deleted; its repository was not.",
                ["GiteaRepoDeleted"] = repoError is null,
                ["GiteaRepoError"] = repoError,
            };
        });

        _methods["SystemContextManager.GetSystemContext"] = (p, _) =>
            _store.Root["SystemContexts"]![Project(p["ProjectId"])["Id"]!.ToString()]?.DeepClone()
            ?? new JsonObject { ["Overview"] = string.Empty, ["Workflows"] = new JsonArray() };

        // A version is the project's line of work on a branch of its own, cut from main by whoever opens it.
        _methods["ProjectVersionManager.CreateVersionAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            if (project["ActiveVersion"] is JsonObject active)
                return active.DeepClone();
            var versions = project["Versions"] as JsonArray ?? new JsonArray();
            project["Versions"] = versions;
            var version = new JsonObject
            {
                ["Id"] = Guid.NewGuid().ToString(),
                ["Branch"] = $"version-{versions.Count + 1}",
                ["CurrentPhase"] = "PlanFeatures",
                ["ConfigDiffs"] = new JsonArray(),
            };
            versions.Add(version.DeepClone());
            project["ActiveVersion"] = version.DeepClone();
            return version;
        });

        AddMigrationMethods();
    }

    private void AddMigrationMethods()
    {
        _methods["MigrationManager.GetProjectVersionAsync"] = (p, _) =>
        {
            var project = Project(p["ProjectId"]);
            return new JsonObject { ["ProjectId"] = project["Id"]!.DeepClone(), ["Version"] = project["MigrationVersion"]?.DeepClone() ?? 0 };
        };
        _methods["MigrationManager.UpdateProjectVersionAsync"] = (p, _) => _store.Write(() =>
        {
            Project(p["ProjectId"])["MigrationVersion"] = p["NewVersion"]!.GetValue<int>();
            return Ok();
        });

        // Steps that change files of the project's repository commit them there, as the cloud does.
        AddFileMigration("UpdateDeployYmlAsync", p => new() { [".gitea/workflows/deploy.yml"] = p["DeployYmlContent"]?.ToString() });
        AddFileMigration("MigrateViteConfigAndPackageJsonAsync", p => new() { ["react-app/vite.config.ts"] = p["ViteConfigContent"]?.ToString() });
        AddFileMigration("MigrateProjectReadmeAsync", p => new() { ["README.md"] = p["ReadmeContent"]?.ToString() });
        AddFileMigration("MigrateApiClientAbortSignalAsync", p => new() { ["react-app/src/api/api-client.ts"] = p["ApiClientContent"]?.ToString() });
        AddFileMigration("MigrateDotnetSdkAlignmentV20Async", p => new()
        {
            [".gitea/workflows/deploy.yml"] = p["DeployYmlContent"]?.ToString(),
            ["global.json"] = p["GlobalJsonContent"]?.ToString(),
        });

        _methods["MigrationManager.MigrateSystemContextOverviewAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var contexts = _store.Root["SystemContexts"]!.AsObject();
            var context = contexts[project["Id"]!.ToString()] as JsonObject;
            if (context is null)
                contexts[project["Id"]!.ToString()] = context = new JsonObject { ["Workflows"] = new JsonArray() };
            if (string.IsNullOrWhiteSpace(context["Overview"]?.ToString()))
                context["Overview"] = project["Description"]?.DeepClone() ?? string.Empty;
            return Applied(project, "MigrateSystemContextOverviewAsync");
        });
        _methods["MigrationManager.MigrateBackfillProjectUserFriendlyNameV23Async"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            if (string.IsNullOrWhiteSpace(project["UserFriendlyName"]?.ToString()))
                project["UserFriendlyName"] = project["Name"]!.DeepClone();
            return Applied(project, "MigrateBackfillProjectUserFriendlyNameV23Async");
        });
        // Review mode is gone: tasks waiting in it go back to work. The message counts them, as the client reads it.
        _methods["MigrationManager.MigrateRemoveReviewModeV19Async"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var counts = new Dictionary<string, int> { ["InReview"] = 0, ["NeedsChanges"] = 0 };
            foreach (var task in (_store.Root["Tasks"] as JsonArray ?? []).OfType<JsonObject>()
                         .Where(t => Same(t["ProjectId"], project["Id"]!.ToString())))
            {
                var status = task["Status"]?.ToString() ?? string.Empty;
                if (counts.ContainsKey(status))
                {
                    counts[status]++;
                    task["Status"] = "InProgress";
                }
            }
            return Applied(project, "MigrateRemoveReviewModeV19Async",
                $"InReview->InProgress={counts["InReview"]}; NeedsChanges->InProgress={counts["NeedsChanges"]}; narratives updated=0");
        });
        // Switching to updates waits while an environment is still being made or removed.
        _methods["MigrationManager.MigrateSwitchToUpdatesV29Async"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var busy = (project["Environments"] as JsonArray ?? []).OfType<JsonObject>()
                .Where(e => e["LifecycleState"]?.ToString() is "Provisioning" or "Deleting")
                .Select(e => e["Name"]?.ToString()).ToList();
            if (busy.Count > 0)
                return new JsonObject { ["Switched"] = false, ["TryAgainLater"] = true, ["Message"] = $"Environment {string.Join(", ", busy)} is still changing." };
            project["UseVersionFlow"] = true;
            Applied(project, "MigrateSwitchToUpdatesV29Async");
            return new JsonObject { ["Switched"] = true, ["TryAgainLater"] = false, ["Message"] = "Switched to updates." };
        });

        // Steps whose work is on records this stand-in does not keep: each is recorded on the project as applied.
        foreach (var name in new[]
                 {
                     "MigratePinEnvironmentSubscriptionCardsAsync", "MigrateWorkflowsFlattenUserStoriesAsync",
                     "MigrateRemoveViteServerOpenAsync", "MigrateAddUpdateProjectReadmeTaskV12Async",
                     "MigrateSanitizeSystemContextTextAsync", "MigrateBackfillWorkflowCompletionTaskIdsV15Async",
                     "MigrateBackfillInitialPlanningCompleteV16Async", "MigrateBackfillGenesisPlanningCompleteV21Async",
                     "MigrateWorkflowDiffFoundationV22Async", "MigrateBackfillConfigDescriptionsV24Async",
                     "MigrateBackfillCompletedTaskTimestampsV25Async", "MigrateAddApiHealthEndpointV27Async",
                     "MigrateConfigureForwardedHeadersV28Async",
                 })
            _methods["MigrationManager." + name] = (p, _) => _store.Write(() => Applied(Project(p["ProjectId"]), name));
    }

    private void AddFileMigration(string name, Func<JsonNode, Dictionary<string, string?>> files) =>
        _methods["MigrationManager." + name] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var given = files(p);
            if (given.Values.Any(string.IsNullOrWhiteSpace))
                return new JsonObject { ["Success"] = false, ["Message"] = $"{name}: a file's content is missing." };
            CommitToProjectRepository(project, given!, $"Project update: {name}");
            return Applied(project, name);
        });

    /// <summary>Records the step on the project, in the order steps ran.</summary>
    private static JsonObject Applied(JsonObject project, string name, string? message = null)
    {
        var applied = project["AppliedMigrations"] as JsonArray ?? new JsonArray();
        project["AppliedMigrations"] = applied;
        applied.Add(name);
        return Ok(message);
    }

    private static JsonObject Refused(string message) => new() { ["Success"] = false, ["Message"] = message };

    private static bool Same(JsonNode? value, string? id) =>
        string.Equals(value?.ToString(), id, StringComparison.OrdinalIgnoreCase);

    /// <summary>A workspace the user owns or is a member of.</summary>
    private JsonObject Workspace(JsonNode? id, string userId)
    {
        var workspace = _store.Find("Workspaces", "WorkspaceId", id?.ToString());
        if (workspace is null || !(Same(workspace["OwnerUserId"], userId)
                                   || (workspace["MemberUserIds"] as JsonArray ?? []).Any(m => Same(m, userId))))
            throw new CloudUserException("Workspace not found.");
        return workspace;
    }
    /// <summary>The project's repository on the git host goes with the project; one already gone counts as deleted.</summary>
    private static void DeleteProjectRepository(JsonObject project)
    {
        var owner = project["GiteaRepoOwner"]?.ToString();
        var name = project["GiteaRepoName"]?.ToString();
        if (GitRemotes.IsValidName(owner) && GitRemotes.IsValidName(name))
            GitRemotes.Delete(owner!, name!);
    }

    /// <summary>
    /// One commit on main of the project's bare repository with the given files (path → content), written with git's
    /// plumbing through an index of its own, as a server-side commit; no commit when nothing changes.
    /// </summary>
    private static void CommitToProjectRepository(JsonObject project, Dictionary<string, string> files, string message)
    {
        var owner = project["GiteaRepoOwner"]?.ToString();
        var name = project["GiteaRepoName"]?.ToString();
        if (!GitRemotes.IsValidName(owner) || !GitRemotes.IsValidName(name) || !GitRemotes.Exists(owner!, name!))
            throw new CloudUserException("The project's repository was not found.");
        var repo = GitRemotes.PathOf(owner!, name!);
        var index = Path.Combine(Path.GetTempPath(), $"ride-index-{Guid.NewGuid():N}");
        try
        {
            string Git(string? input, params string[] args)
            {
                var psi = new ProcessStartInfo("git") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                psi.ArgumentList.Add("--git-dir=" + repo);
                foreach (var a in args) psi.ArgumentList.Add(a);
                psi.Environment["GIT_INDEX_FILE"] = index;
                psi.Environment["GIT_AUTHOR_NAME"] = psi.Environment["GIT_COMMITTER_NAME"] = "ZensaVex Studio";
                psi.Environment["GIT_AUTHOR_EMAIL"] = psi.Environment["GIT_COMMITTER_EMAIL"] = "studio@zensavex.example";
                using var git = Process.Start(psi)!;
                git.StandardInput.Write(input ?? string.Empty);
                git.StandardInput.Close();
                var output = git.StandardOutput.ReadToEndAsync();
                var error = git.StandardError.ReadToEnd();
                git.WaitForExit();
                return git.ExitCode == 0 ? output.Result.Trim() : throw new InvalidOperationException($"git {args[0]}: {error}");
            }

            string? parent = null;
            try { parent = Git(null, "rev-parse", "--verify", "refs/heads/main"); } catch (InvalidOperationException) { }
            if (parent is not null)
                Git(null, "read-tree", parent);
            foreach (var (path, content) in files)
                Git(null, "update-index", "--add", "--cacheinfo", "100644," + Git(content, "hash-object", "-w", "--stdin") + "," + path);
            var tree = Git(null, "write-tree");
            if (parent is not null && Git(null, "rev-parse", parent + "^{tree}") == tree)
                return;
            var commit = parent is null ? Git(message, "commit-tree", tree) : Git(message, "commit-tree", tree, "-p", parent);
            Git(null, "update-ref", "refs/heads/main", commit, parent ?? string.Empty);
        }
        finally
        {
            File.Delete(index);
        }
    }
}
