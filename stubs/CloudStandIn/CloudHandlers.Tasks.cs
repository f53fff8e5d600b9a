// Stand-in for the product's cloud: a project's planned tasks (TaskManager), the agent threads that work them
// (ThreadRunnerManager) and the merge of a completed task's branch into its base branch on the Gitea remote
// (GitRemotes). Tasks get there through the seed: "Tasks": [ PlannedTaskDto fields plus "ProjectId", or "ProjectName" for
// a project made after the start (by ProjectManager.CreateNewProject) ]; threads through "Threads" or CreateThread.
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed partial class CloudHandlers
{
    partial void AddTaskMethods()
    {
        _methods["TaskManager.GetTask"] = (p, _) => Task(p["ProjectId"], p["TaskId"]).DeepClone();

        _methods["TaskManager.GetTaskByBranchName"] = (p, _) =>
        {
            var project = Project(p["ProjectId"]);
            var task = StoredTasks().FirstOrDefault(t =>
                BelongsTo(t, project) && t["BranchName"]?.ToString() == p["BranchName"]?.ToString());
            return new JsonObject { ["Task"] = task?.DeepClone() };
        };

        _methods["TaskManager.AddThreadToTask"] = (p, _) => _store.Write(() =>
        {
            var task = Task(p["ProjectId"], p["TaskId"]);
            var thread = FindThread(p["ThreadId"]);
            thread["TaskId"] = task["Id"]!.ToString();
            var threads = (task["ImplementationThreads"] ??= new JsonArray()).AsArray();
            threads.Add(new JsonObject { ["ThreadId"] = thread["ThreadId"]!.ToString(), ["LastUpdated"] = DateTime.UtcNow });
            return Ok();
        });

        // Starting work records the task's branch and gives the task to whoever started it, if no one has it.
        _methods["TaskManager.MarkTaskInProgress"] = (p, userId) => _store.Write(() =>
        {
            var task = Task(p["ProjectId"], p["TaskId"]);
            if (string.IsNullOrWhiteSpace(p["BranchName"]?.ToString()))
                return new JsonObject { ["Success"] = false, ["Message"] = "A branch name is required." };
            task["BranchName"] = p["BranchName"]!.ToString();
            task["Status"] = "InProgress";
            if (task["AssignedToUserId"] is null || SameId(task["AssignedToUserId"], Guid.Empty.ToString()))
                task["AssignedToUserId"] = userId;
            return Ok();
        });

        // The cloud merges the task branch into its base on the remote; a configuration-only task has nothing to merge.
        _methods["TaskManager.CompleteTask"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var task = Task(p["ProjectId"], p["TaskId"]);
            var merged = false;
            if (p["RepositoryChangesReadyForMerge"]?.GetValue<bool>() == true)
            {
                var failure = MergeTaskBranch(project, task);
                if (failure is not null)
                {
                    task["Status"] = "MergeBlocked";
                    return new JsonObject { ["Success"] = false, ["Message"] = failure, ["RepositoryChangesMerged"] = false };
                }
                merged = true;
            }
            task["Status"] = "Complete";
            return new JsonObject { ["Success"] = true, ["Message"] = null, ["RepositoryChangesMerged"] = merged };
        });

        _methods["ThreadRunnerManager.CreateThread"] = (p, userId) => _store.Write(() =>
        {
            Project(p["ProjectId"]);
            var threadId = Guid.NewGuid().ToString();
            StoreList("Threads").Add(new JsonObject
            {
                ["ThreadId"] = threadId,
                ["ProjectId"] = p["ProjectId"]!.ToString(),
                ["AgentType"] = p["AgentType"]?.ToString(),
                ["TaskId"] = p["TaskId"]?.ToString(),
                ["Messages"] = new JsonArray(),
            });
            // AI usage is billing: a user is out of tokens unless a test's own call granted some (/stand-in/token-grants).
            var outOfTokens = _store.Root["TokenGrants"]?[userId] is null;
            return new JsonObject { ["Success"] = true, ["Message"] = null, ["ThreadId"] = threadId, ["IsOutOfTokens"] = outOfTokens };
        });

        _methods["ThreadRunnerManager.AppendSystemMessage"] = (p, _) => _store.Write(() =>
        {
            var thread = StoreList("Threads").OfType<JsonObject>().FirstOrDefault(t => SameId(t["ThreadId"], p["ThreadId"]?.ToString()));
            if (thread is null)
                return new JsonObject { ["Success"] = false, ["ErrorMessage"] = "Thread not found." };
            thread["Messages"]!.AsArray().Add(new JsonObject { ["Type"] = "SystemMessageDto", ["Content"] = p["Content"]?.ToString() });
            return new JsonObject { ["Success"] = true, ["ErrorMessage"] = null };
        });

        _methods["ThreadRunnerManager.GetThreadSnapshot"] = (p, _) =>
            new JsonObject { ["Messages"] = FindThread(p["ThreadId"])["Messages"]!.DeepClone() };

        _methods["ProjectManager.ClearActiveTaskPlanningThreadAsync"] = (p, _) => _store.Write(() =>
        {
            Project(p["ProjectId"])["ActiveTaskPlanningThreadId"] = null;
            return Ok();
        });
    }

    private JsonArray StoreList(string name) => (_store.Root[name] ??= new JsonArray()).AsArray();

    private IEnumerable<JsonObject> StoredTasks() => StoreList("Tasks").OfType<JsonObject>();

    private static bool SameId(JsonNode? a, string? b) => string.Equals(a?.ToString(), b, StringComparison.OrdinalIgnoreCase);

    private JsonObject Task(JsonNode? projectId, JsonNode? taskId)
    {
        var project = Project(projectId);
        return StoredTasks().FirstOrDefault(t => SameId(t["Id"], taskId?.ToString()) && BelongsTo(t, project))
               ?? throw new CloudUserException("Task not found.");
    }

    private static bool BelongsTo(JsonObject task, JsonObject project) =>
        task["ProjectId"] is { } id ? SameId(id, project["Id"]?.ToString()) : task["ProjectName"]?.ToString() == project["Name"]?.ToString();

    private JsonObject FindThread(JsonNode? threadId) =>
        StoreList("Threads").OfType<JsonObject>().FirstOrDefault(t => SameId(t["ThreadId"], threadId?.ToString()))
        ?? throw new CloudUserException("Thread not found.");

    // Merges the task branch into its base branch in the bare repository, as Gitea's merge button does (a merge
    // commit), or says why it could not.
    private string? MergeTaskBranch(JsonObject project, JsonObject task)
    {
        var owner = project["GiteaRepoOwner"]?.ToString();
        var name = project["GiteaRepoName"]?.ToString();
        if (owner is null || name is null || !GitRemotes.Exists(owner, name))
            return "The project's repository was not found.";
        var repo = GitRemotes.PathOf(owner, name);
        var branch = "refs/heads/" + task["BranchName"];
        var baseName = string.IsNullOrWhiteSpace(task["BaseBranchName"]?.ToString()) ? "main" : task["BaseBranchName"]!.ToString();
        var baseRef = "refs/heads/" + baseName;
        var (code, baseTip) = RemoteGit(repo, "rev-parse", "--verify", baseRef);
        if (code != 0 || RemoteGit(repo, "rev-parse", "--verify", branch).Code != 0)
            return $"The branch {task["BranchName"]} or {baseName} is not on the remote.";
        if (RemoteGit(repo, "merge-base", "--is-ancestor", branch, baseRef).Code == 0)
            return null; // already merged

        var (treeCode, tree) = RemoteGit(repo, "merge-tree", "--write-tree", baseRef, branch);
        if (treeCode != 0)
            return $"The task's changes conflict with {baseName}: {tree.Split('\n').Skip(1).FirstOrDefault(l => l.Length > 0)}";
        var (commitCode, commit) = RemoteGit(repo, "commit-tree", tree.Split('\n')[0], "-p", baseRef, "-p", branch,
            "-m", $"Merge task '{task["Name"]}' ({task["BranchName"]}) into {baseName}");
        if (commitCode != 0 || RemoteGit(repo, "update-ref", baseRef, commit, baseTip).Code != 0)
            return "The merge could not be saved: " + commit;
        task["CommitIds"] = new JsonArray(commit);
        return null;
    }

    private static (int Code, string Output) RemoteGit(string repo, params string[] args)
    {
        var start = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("-C");
        start.ArgumentList.Add(repo);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (key, value) in new[] { ("GIT_AUTHOR_NAME", "Gitea"), ("GIT_AUTHOR_EMAIL", "gitea@localhost"), ("GIT_COMMITTER_NAME", "Gitea"), ("GIT_COMMITTER_EMAIL", "gitea@localhost") })
            start.Environment[key] = value;
        using var git = Process.Start(start)!;
        var output = git.StandardOutput.ReadToEndAsync();
        var error = git.StandardError.ReadToEnd();
        git.WaitForExit();
        return (git.ExitCode, (output.Result + error).Trim());
    }
}
