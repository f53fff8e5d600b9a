/*
 * Rewrites Git remotes in local repositories that still point at a legacy HTTP base URL so they
 * use the canonical Gitea base URL from configuration. The configured GiteaHostUrl selects the
 * legacy base through a fixed map; if it has no entry, nothing is migrated and a Failed result is
 * recorded. For each remote, the fetch and push URLs from local config are checked and rewritten
 * independently, and a dry run reports without writing. Outcomes are collected per repository as
 * reports of results, with credentials masked in any exception message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text.Json;
using Contracts.Domain;
using LibGit2Sharp;
using App.Local.Utilities;

namespace App.Local.Accessors;

public sealed class LegacyGiteaRemoteReconciler
{
    /// <summary>
    /// Maps each canonical Gitea base URL to the legacy base URL its remotes may still use. Keys
    /// match ordinally and exactly, so a configured value with a trailing slash or different case
    /// finds no entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyBaseUrlByCanonicalBaseUrl =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["https://git.dev.example"] = "http://203.0.113.10:3000",
            ["https://git.example"] = "http://203.0.113.11:3000"
        };

    private readonly LocalAppConfiguration _configuration;

    public LegacyGiteaRemoteReconciler(LocalAppConfiguration configuration)
    {
        _configuration = configuration;
    }

    public bool IsConfiguredForMigration()
    {
        return TryGetMigrationUrls(out _, out _);
    }

    /// <summary>
    /// Builds one report for the repository. With dryRun nothing is written, and Changed results
    /// describe what would be updated.
    /// </summary>
    public LegacyGiteaRemoteMigrationReport ReconcileRepository(
        string repositoryPath,
        bool dryRun = false)
    {
        var report = new LegacyGiteaRemoteMigrationReport(repositoryPath);
        if (!TryGetMigrationUrls(out var legacyBaseUrl, out var canonicalBaseUrl))
        {
            report.Results.Add(new LegacyGiteaRemoteMigrationResult(
                string.Empty,
                "configuration",
                LegacyGiteaRemoteMigrationStatus.Failed,
                "Canonical Gitea URL is not configured for the development or production migration environment."));
            return report;
        }

        try
        {
            // A directory that isn't a Git repository is recorded as Unchanged, not Failed.
            if (!Repository.IsValid(repositoryPath))
            {
                report.Results.Add(new LegacyGiteaRemoteMigrationResult(
                    string.Empty,
                    "repository",
                    LegacyGiteaRemoteMigrationStatus.Unchanged,
                    "Directory is not a Git repository."));
                return report;
            }

            using var repository = new Repository(repositoryPath);
            // ToList fixes the list of remotes up front, so updates made inside the loop don't
            // change what is enumerated. Only local-level config is read, so URLs set in global or
            // system config are left alone.
            foreach (var remote in repository.Network.Remotes.ToList())
            {
                var fetchUrl = repository.Config.Get<string>($"remote.{remote.Name}.url", ConfigurationLevel.Local)?.Value;
                var pushUrl = repository.Config.Get<string>($"remote.{remote.Name}.pushurl", ConfigurationLevel.Local)?.Value;
                // Fetch and push URLs are reconciled separately, and each produces its own result.
                // A remote with no pushurl produces no push result.
                if (!string.IsNullOrWhiteSpace(fetchUrl))
                {
                    ReconcileRemote(
                        repository,
                        remote,
                        "fetch",
                        fetchUrl,
                        legacyBaseUrl,
                        canonicalBaseUrl,
                        dryRun,
                        report);
                }

                if (!string.IsNullOrWhiteSpace(pushUrl))
                {
                    ReconcileRemote(
                        repository,
                        remote,
                        "push",
                        pushUrl,
                        legacyBaseUrl,
                        canonicalBaseUrl,
                        dryRun,
                        report);
                }
            }
        }
        catch (Exception exception)
        {
            // Any exception ends the scan of this repository. Results added before it stay in the
            // report, followed by one Failed entry with credentials masked.
            report.Results.Add(new LegacyGiteaRemoteMigrationResult(
                string.Empty,
                "repository",
                LegacyGiteaRemoteMigrationStatus.Failed,
                SanitizeMessage(exception.Message)));
        }

        return report;
    }

    /// <summary>
    /// Treats each direct subdirectory of the projects root as a repository and runs a real,
    /// non-dry-run reconcile on it. A missing root gives an empty list.
    /// </summary>
    public IReadOnlyList<LegacyGiteaRemoteMigrationReport> ReconcileAllManagedRepositories()
    {
        var projectsRoot = ProjectPathHelper.GetProjectsRoot();
        if (!Directory.Exists(projectsRoot))
            return [];

        try
        {
            return Directory.EnumerateDirectories(projectsRoot)
                .Select(path => ReconcileRepository(path))
                .ToList();
        }
        catch (Exception exception)
        {
            // ReconcileRepository records its own failures, so this catch handles errors raised
            // while listing directories. They are reported as one discovery report for the root.
            var report = new LegacyGiteaRemoteMigrationReport(projectsRoot);
            report.Results.Add(new LegacyGiteaRemoteMigrationResult(
                string.Empty,
                "discovery",
                LegacyGiteaRemoteMigrationStatus.Failed,
                SanitizeMessage(exception.Message)));
            return [report];
        }
    }

    /// <summary>
    /// Returns null when the host isn't configured for migration or when the URL isn't a plain
    /// legacy URL.
    /// </summary>
    internal string? RewriteLegacyUrl(string remoteUrl)
    {
        return TryGetMigrationUrls(out var legacyBaseUrl, out var canonicalBaseUrl)
            ? RewriteLegacyUrl(remoteUrl, legacyBaseUrl, canonicalBaseUrl)
            : null;
    }

    private static void ReconcileRemote(
        Repository repository,
        Remote remote,
        string direction,
        string remoteUrl,
        string legacyBaseUrl,
        string canonicalBaseUrl,
        bool dryRun,
        LegacyGiteaRemoteMigrationReport report)
    {
        var rewritten = RewriteLegacyUrl(remoteUrl, legacyBaseUrl, canonicalBaseUrl);
        if (rewritten is null)
        {
            report.Results.Add(new LegacyGiteaRemoteMigrationResult(
                remote.Name,
                direction,
                LegacyGiteaRemoteMigrationStatus.Skipped,
                "Remote URL is not the exact configured legacy HTTP authority."));
            return;
        }

        // Update writes the remote back to the repository config, setting the fetch Url or the
        // PushUrl depending on direction.
        if (!dryRun)
        {
            repository.Network.Remotes.Update(remote.Name, updater =>
            {
                if (direction == "fetch")
                    updater.Url = rewritten;
                else
                    updater.PushUrl = rewritten;
            });
        }

        report.Results.Add(new LegacyGiteaRemoteMigrationResult(
            remote.Name,
            direction,
            LegacyGiteaRemoteMigrationStatus.Changed,
            dryRun ? "Would update legacy authority." : "Updated legacy authority."));
    }

    private bool TryGetMigrationUrls(out string legacyBaseUrl, out string canonicalBaseUrl)
    {
        // A null GiteaHostUrl becomes an empty string, which matches no key, so migration is off.
        canonicalBaseUrl = _configuration.GiteaHostUrl ?? string.Empty;
        if (LegacyBaseUrlByCanonicalBaseUrl.TryGetValue(canonicalBaseUrl, out legacyBaseUrl!))
            return true;

        legacyBaseUrl = string.Empty;
        return false;
    }

    private static string? RewriteLegacyUrl(
        string remoteUrl,
        string legacyBaseUrl,
        string canonicalBaseUrl)
    {
        // The trailing slash in the prefix stops a longer host or port that merely begins with the
        // legacy base from matching.
        var legacyPrefix = $"{legacyBaseUrl}/";
        if (!remoteUrl.StartsWith(legacyPrefix, StringComparison.OrdinalIgnoreCase))
            return null;
        // Leaves alone any URL with user info, a query or a fragment, and any URL whose scheme,
        // host and port differ from the legacy base.
        if (!Uri.TryCreate(remoteUrl, UriKind.Absolute, out var uri) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            !string.Equals(uri.GetLeftPart(UriPartial.Authority), legacyBaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Keeps everything after the legacy base as it was: with legacy base L and canonical base
        // C, "L/org/repo.git" becomes "C/org/repo.git". The prefix test ignores case, but the
        // suffix is copied verbatim.
        return canonicalBaseUrl + remoteUrl[legacyBaseUrl.Length..];
    }

    private static string SanitizeMessage(string? message)
    {
        return Regex.Replace(message ?? string.Empty, @"(?<=://)[^/@\s]+@", "[credentials]@");
    }
}

/// <summary>
/// Holds the results for one repository path, added by the reconciler in the order the checks ran.
/// </summary>
public sealed class LegacyGiteaRemoteMigrationReport
{
    public LegacyGiteaRemoteMigrationReport(string repositoryPath)
    {
        RepositoryPath = repositoryPath;
    }

    public string RepositoryPath { get; }
    public List<LegacyGiteaRemoteMigrationResult> Results { get; } = [];
}

/// <summary>
/// RemoteName is empty for repository-wide outcomes. In those results Direction names the stage
/// ("configuration", "repository" or "discovery") instead of "fetch" or "push".
/// </summary>
public sealed record LegacyGiteaRemoteMigrationResult(
    string RemoteName,
    string Direction,
    LegacyGiteaRemoteMigrationStatus Status,
    string Message);
