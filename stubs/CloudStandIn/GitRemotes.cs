// Stand-in for the product's Gitea server: its repositories, kept as plain bare git repositories on this machine.
using System.Diagnostics;

namespace CloudStandIn;

public static class GitRemotes
{
    // Set from the CloudStandIn:GitRoot setting when the git route is mapped (StandInRoutes.Git.cs).
    public static string Root { get; set; } = Path.Combine(Path.GetTempPath(), $"ride-cloud-git-{Environment.ProcessId}");

    // Owner and repository names as Gitea allows them: no path separators, no "." or ".." tricks.
    public static bool IsValidName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && name != "." && name != ".." &&
        name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.');

    public static string PathOf(string owner, string repo) => Path.Combine(Root, owner, repo + ".git");

    public static bool Exists(string owner, string repo) =>
        IsValidName(owner) && IsValidName(repo) && File.Exists(Path.Combine(PathOf(owner, repo), "HEAD"));

    // A bare repository with main as its default branch, initialised as Gitea's auto-init does: one commit holding a
    // README.md of the name and description (a clone of it has main checked out).
    public static void Create(string owner, string repo, string description)
    {
        var path = PathOf(owner, repo);
        Directory.CreateDirectory(path);
        Git(null, "init", "--bare", "--quiet", "--initial-branch=main", path);
        File.WriteAllText(Path.Combine(path, "description"), description + "\n");
        var readme = Git($"# {repo}\n\n{description}\n", $"--git-dir={path}", "hash-object", "-w", "--stdin");
        var tree = Git($"100644 blob {readme}\tREADME.md\n", $"--git-dir={path}", "mktree");
        var commit = Git(null, $"--git-dir={path}", "-c", "user.name=Gitea", "-c", "user.email=gitea@127.0.0.1",
            "commit-tree", tree, "-m", "Initial commit");
        Git(null, $"--git-dir={path}", "update-ref", "refs/heads/main", commit);
    }

    private static string Git(string? input, params string[] args)
    {
        using var git = Process.Start(new ProcessStartInfo("git", args)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        var error = git.StandardError.ReadToEndAsync();
        git.StandardInput.Write(input ?? string.Empty);
        git.StandardInput.Close();
        var output = git.StandardOutput.ReadToEnd().Trim();
        git.WaitForExit();
        return git.ExitCode == 0 ? output : throw new InvalidOperationException($"git {string.Join(' ', args)}: {error.Result.Trim()}");
    }

    public static bool Delete(string owner, string repo)
    {
        if (!Exists(owner, repo))
            return false;
        Directory.Delete(PathOf(owner, repo), recursive: true);
        return true;
    }
}
