using System.Net.Http;
using System.Net.Sockets;
using Contracts.Domain.Enums;
using LibGit2Sharp;

namespace App.Local.Utilities;

/// <summary>
/// Classifies git failures from LibGit2Sharp and the git CLI (whose messages RunGit wraps) by
/// exception type and message text, looking through inner exceptions. Matching is done on lower-cased
/// English text, which is what both libgit2 and the wrapped CLI output produce.
/// </summary>
public static class GitFailureDetector
{
    private static readonly string[] ConflictFragments =
    {
        "git_merge_conflicts", "git_main_merge_conflicts", "git_conflict", "conflict prevents checkout",
        "conflicts prevent checkout", "automatic merge failed", "conflict (", "unmerged files",
        "resolve your current index first", "fix conflicts and then commit"
    };

    private static readonly string[] RebaseFragments =
    {
        "rebase in progress", "rebase-merge", "rebase-apply", "currentoperation: rebase"
    };

    private static readonly string[] FilesInUseFragments =
    {
        "used by another process", "could not rmdir", "index.lock", "lockedfileexception",
        "git_directory_in_use", "access is denied", "resource busy", "text file busy"
    };

    private static readonly string[] AccountAuthenticationFragments =
    {
        "too many redirects or authentication replays", "authentication failed", "authentication required",
        "status code: 401", "error: 401", " 401 ", "401 unauthorized", "invalid username or password",
        "could not read username", "could not read password", "http basic: access denied"
    };

    private static readonly string[] RemoteFragments =
    {
        "status code: 403", "error: 403", "status code: 404", "error: 404", "repository not found",
        "does not appear to be a git repository", "remote not found", "remote 'origin' not found",
        "permission denied (publickey", "unsupported url protocol", "certificate", "ssl"
    };

    private static readonly string[] NetworkFragments =
    {
        "failed to resolve address", "could not resolve host", "name or service not known",
        "temporary failure in name resolution", "no such host is known", "failed to connect",
        "could not connect", "couldn't connect", "connection refused", "connection reset",
        "connection timed out", "operation timed out", "timed out", "network is unreachable",
        "no route to host", "the remote end hung up unexpectedly", "early eof", "failed to send request",
        "error sending request", "unexpected eof", "broken pipe"
    };

    public static GitFailureKind DetectKind(Exception ex)
    {
        var text = Describe(ex);

        // The order matters: a rebase leaves unmerged entries that also read as conflicts, and
        // untracked-file messages mention the checkout that a conflict message would.
        if (ContainsAny(text, RebaseFragments)) return GitFailureKind.RebaseInProgress;
        if (text.Contains("untracked") && text.Contains("would be overwritten")) return GitFailureKind.UntrackedBlocksOperation;
        if (Chain(ex).Any(e => e is CheckoutConflictException) || ContainsAny(text, ConflictFragments)) return GitFailureKind.Conflicts;
        if (Chain(ex).Any(e => e is LockedFileException) || ContainsAny(text, FilesInUseFragments)) return GitFailureKind.FilesInUse;
        if (ContainsAny(text, AccountAuthenticationFragments)) return GitFailureKind.GiteaAccountAuthentication;
        if (ContainsAny(text, RemoteFragments)) return GitFailureKind.RemoteOrAuthentication;
        // "permission denied" without a publickey hint is a file the process may not write.
        if (text.Contains("permission denied") || Chain(ex).Any(e => e is UnauthorizedAccessException)) return GitFailureKind.FilesInUse;
        return GitFailureKind.Unknown;
    }

    /// <summary>
    /// True when the git server could not be reached at all (DNS, refused or dropped connections,
    /// timeouts), as opposed to a server that answered with a refusal.
    /// </summary>
    public static bool IsNetworkFailure(Exception ex)
    {
        if (Chain(ex).Any(e => e is HttpRequestException || e is SocketException || e is TimeoutException))
            return true;

        return ContainsAny(Describe(ex), NetworkFragments);
    }

    private static IEnumerable<Exception> Chain(Exception ex)
    {
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            yield return current;
        }
    }

    private static string Describe(Exception ex) =>
        string.Join(" | ", Chain(ex).Select(e => e.GetType().Name + ": " + e.Message)).ToLowerInvariant();

    private static bool ContainsAny(string text, IEnumerable<string> fragments) =>
        fragments.Any(text.Contains);
}
