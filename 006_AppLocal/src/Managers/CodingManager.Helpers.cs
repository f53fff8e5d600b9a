using App.Local.Engines;
using App.Local.Utilities;
using Contracts.Dto.RepoFs;
using Contracts.Domain.Enums;
using Microsoft.CodeAnalysis;

namespace App.Local.Managers
{
    /// <summary>
    /// The names the other parts call for helpers whose bodies live in CodingManager.9.cs, plus the
    /// few helpers that have no copy there.
    /// </summary>
    public partial class CodingManager
    {
        // Changed-files tree (.2).
        private static string Normalize(string? path) => NormalizeRepoPath(path!);

        private static string MapToBucket(
            string normalizedFile,
            string viewPrefix,
            string componentPrefix,
            string storePrefix,
            IEnumerable<string> managerPrefixes,
            IEnumerable<string> enginePrefixes,
            IEnumerable<string> accessorPrefixes,
            IEnumerable<string> utilityPrefixes,
            IEnumerable<string> contractPrefixes)
            => ClassifyRepositoryFileBucket(normalizedFile, viewPrefix, componentPrefix, storePrefix,
                managerPrefixes.ToArray(), enginePrefixes.ToArray(), accessorPrefixes.ToArray(),
                utilityPrefixes.ToArray(), contractPrefixes.ToArray());

        // Batched repo FS preview (.2) and apply (.3).
        private void EnsureRepoRelativePathSafe(string relativePath, string projectRootFull)
            => ResolveRepoPathInProject(relativePath, projectRootFull);

        private static string NormalizeRepoRelativePathForDisplay(string relativePath)
            => NormalizeRepoRelativeToolPath(relativePath);

        private string ToAbsoluteRepoPath(string normalizedRelativePath, string projectRootFull)
            => ResolveRepoPathInProject(normalizedRelativePath, projectRootFull);

        private static string GetActionTag(BatchedRepoFsOperation operation)
            => MapRepoFsOperationToResultKind(operation);

        private static string? NormalizeRelative(string? relativePath)
            => relativePath == null ? null : NormalizeRepoPathForRepoFs(relativePath);

        private static string NormalizeRelativeForCompare(string? relativePath)
            => NormalizeRepoPath(relativePath!).TrimEnd('/');

        private static bool IsPathUnder(string normalizedPath, string normalizedDirectory)
            => IsFileUnderDirectory(normalizedPath, normalizedDirectory);

        private static string? GetConflictCaseIdForOperation(BatchedRepoFsToolArgsDto args)
            => BatchedRepoFsEffectivePath(args);

        /// <summary>
        /// Refuses a path that differs only in letter case from an entry already on disk (for
        /// example "src/Foo.cs" when "src/foo.cs" exists): such a pair cannot live side by side on
        /// Windows or macOS checkouts. The walk stops at the first segment that does not exist yet.
        /// </summary>
        private static void EnsureNoLetterCaseConflict(string projectRootFull, string? relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                return;

            string current = projectRootFull;
            foreach (string segment in NormalizeRepoPathForRepoFs(relativePath).Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment is "." or ".." || !Directory.Exists(current))
                    return;

                string? existing = Directory.EnumerateFileSystemEntries(current)
                    .Select(Path.GetFileName)
                    .FirstOrDefault(name => string.Equals(name, segment, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                    return;
                if (!string.Equals(existing, segment, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        $"Path '{relativePath}' differs only in letter case from the existing '{existing}'.");

                current = Path.Combine(current, existing);
            }
        }

        // Semantic navigation (.5, .6, .7).
        private static int KindOrder(string filePath) => GetSolutionTierSortIndex(filePath);

        private static string GroupTitle(int tier) => GetTierLabel(tier);

        private static List<IMethodSymbol> ResolveInterfaceMethodSymbols(INamedTypeSymbol ifaceSymbol, string? methodName)
            => FindMethodCandidatesByInterfaceSelectorText(ifaceSymbol, methodName ?? string.Empty);

        /// <summary>
        /// Uses the compilation the Roslyn workspace already holds for the project and compiles it
        /// only when the cache has none. Null when the project cannot be compiled.
        /// </summary>
        private async Task<Compilation?> GetCachedCompilationAsync(Project project)
        {
            if (_semanticNavigationEngine.GetCompilationCacheSnapshot().TryGetValue(project.Id, out var cached))
                return cached;
            return await project.GetCompilationAsync().ConfigureAwait(false);
        }

        private Task<Compilation?> EnsureProjectCompilationAsync(Project project) => GetCachedCompilationAsync(project);

        /// <summary>
        /// Project-relative with '/' (the semantic calls set _global.RootDir to the project root
        /// first); a path outside the root, or none, is returned as given.
        /// </summary>
        private string ToRelativeFilePath(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return string.Empty;
            string rel = Path.GetRelativePath(_global.RootDir, filePath);
            return rel.StartsWith("..", StringComparison.Ordinal) ? filePath : PathUtility.NormalizePath(rel);
        }

        private string ToRelativePath(string? filePath) => ToRelativeFilePath(filePath);

        // File reading (.Service).
        private static (string fullPath, string relativePath) ResolveProjectPath(string projectRoot, string? relativeFilePath)
            => ResolveRepoRelativeFilePathForForegroundTask(projectRoot, relativeFilePath!);

        private static string AddLineNumbers(string text, int startingAt) => PrefixLinesWithLineNumbers(text, startingAt);
    }
}
