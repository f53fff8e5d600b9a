/*
 * Backs the local coding service's operations on a checked-out project: deleting a file while
 * keeping the generated TypeScript (Enums.ts, AppDtos.ts and one .ts per manager class) in step,
 * reverting one file or a whole task to its fork point from the base branch, installing NuGet or
 * npm packages, and running ShadCN operations. Deletion and code generation share state on
 * _global. RootDir is set first, the Roslyn workspace is then loaded, and the optional Local
 * service is registered before any path is matched against the services' Managers folders.
 * Generated file names come back bare and are joined with TsOutputRelative before Git is told
 * their conflicts are resolved. DeleteFile and the two undo methods turn exceptions into an
 * OperationResultDto with Success false; the package and ShadCN methods have no catch, so their
 * exceptions reach the caller.
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Domain.Logic.CSharp;
using Contracts.Dto;
using Contracts.Dto.Tasks;
using Services.Contracts.Dto;
using ServiceContext = Contracts.Domain.Logic.CodeSystemContext.ServiceContext;

namespace App.Local.Managers
{
    public partial class CodingManager : IManagerService
    {
        // -----------------------------
        // Delete File
        // -----------------------------
        [RequireAuthenticated]
        public async Task<OperationResultDto> DeleteFile(DeleteFileRequestDto request)
        {
            // The localizer is created outside the try, so a failure here escapes the method
            // instead of becoming a failed result.
            ILocalizer t = await _localizerFactory.CreateAsync();
            
            try
            {
                string projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                string filePath = Path.Combine(projectRoot, request.RelativeFilePath);
                // Rejects a RelativeFilePath such as ../other/x.cs that resolves outside the
                // project root, before anything is touched.
                if (!IsPathWithinRoot(projectRoot, filePath))
                    throw new InvalidOperationException($"RelativeFilePath must be within the project directory: '{request.RelativeFilePath}'.");
                // Generated TypeScript files are refused, with a message that names which kind of
                // generated file was hit.
                if (IsGeneratedTsFile(request.RelativeFilePath))
                    throw new InvalidOperationException(GetGeneratedFileMessage(t, request.RelativeFilePath));

                // The root must be set before the workspace is loaded and before
                // AddOptionalLocalProjectIfExists, which reads RootDir. TryGetManagerService below
                // only sees the Local service once it has been added. This is the same sequence as
                // InitializeCodegenWorkspaceAsync.
                _global.RootDir = projectRoot;
                await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());
                AddOptionalLocalProjectIfExists(_global);

                string normalizedRelativeFilePath = request.RelativeFilePath;
                // This lowercased, normalized copy is used only for the folder tests, so a path
                // containing Contracts.Dto as a folder matches /contracts.dto/ regardless of case.
                string lower = PathUtility.NormalizePath(normalizedRelativeFilePath).ToLowerInvariant();

                // Manager class names are read here, before the delete below, while the file still
                // exists on disk. Enum, DTO and non-manager files get an empty set, because their
                // branch below rebuilds shared output instead of removing per-class files.
                HashSet<string> deletedManagerClassNames = lower.Contains("/enums/") ||
                    lower.Contains("/contracts.dto/") ||
                    TryGetManagerService(normalizedRelativeFilePath) is null
                    ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    : await GetManagerClassNamesForFileAsync(filePath);

                // Failures are reported as warnings rather than failing the save.
                List<(string File, string Reason)> conflictFailures = new();

                // A file that is already gone is not an error, so output is still regenerated and
                // the resolution still recorded.
                if (File.Exists(filePath))
                    File.Delete(filePath);
                // Records the deleted path itself as a resolved conflict. Each failure comes back
                // as a (File, Reason) pair and becomes a warning in the message, not a failed
                // result.
                conflictFailures.AddRange(_gitAccessor.RecordConflictResolutions(projectRoot, new[] { request.RelativeFilePath }));

                // The branches are tested in this order, so a path matching both /enums/ and
                // /contracts.dto/ takes the enums branch, which also rebuilds the DTOs.
                if (lower.Contains("/enums/"))
                {
                    // Bare output names such as Enums.ts are joined with TsOutputRelative, so Git
                    // receives paths relative to the project root.
                    conflictFailures.AddRange(_gitAccessor.RecordConflictResolutions(projectRoot,
                        (await RegenerateEnumsAndDtosIfChangedAsync()).Select(file => Path.Combine(_global.TsOutputRelative, Path.GetFileName(file))).ToList()));
                }
                else if (lower.Contains("/contracts.dto/"))
                {
                    // A DTO source change rebuilds only AppDtos.ts.
                    conflictFailures.AddRange(_gitAccessor.RecordConflictResolutions(projectRoot,
                        (await RegenerateDtosIfChangedAsync()).Select(file => Path.Combine(_global.TsOutputRelative, Path.GetFileName(file))).ToList()));
                }
                else if (TryGetManagerService(normalizedRelativeFilePath) is not null)
                {
                    // Removes the .ts file of each manager class gathered before the delete; only
                    // files that actually existed are passed on to Git.
                    conflictFailures.AddRange(_gitAccessor.RecordConflictResolutions(projectRoot, DeleteGeneratedManagerFiles(deletedManagerClassNames)
                        .Select(file => Path.Combine(_global.TsOutputRelative, Path.GetFileName(file)))
                        .ToList()));
                }

                string message = string.Format(t.T(LocalStringKey.Coding_FileDeletedUpdatedTypescript), request.RelativeFilePath);
                // Warnings are appended on new lines after the success text, and Success stays
                // true.
                if (conflictFailures.Count > 0)
                    message += "\n" + FormatConflictResolutionWarnings(conflictFailures);

                return new OperationResultDto
                {
                    Success = true,
                    Message = message
                };
            }
            catch (Exception ex)
            {
                // Any exception, including the path and generated-file checks above, yields
                // Success false with the exception text as the message.
                return new OperationResultDto
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        // Renders each failed file's conflict-resolution attempt as a user-visible warning.
        private static string FormatConflictResolutionWarnings(IEnumerable<(string File, string Reason)> failures)
        {
            // Distinct drops repeated (File, Reason) pairs. An entry with an empty File means the
            // conflict check itself failed rather than a particular file, so it gets the general
            // wording.
            return string.Join("\n", failures.Distinct().Select(failure => string.IsNullOrEmpty(failure.File)
                ? "Saved, but Studio couldn't check whether a Git conflict is still open (" + failure.Reason + "). If you were resolving a conflict, retry the save."
                : $"Saved, but the conflict in {failure.File} could not be marked resolved ({failure.Reason}); retry the save."));
        }

        // -----------------------------
        // Undo File Changes
        // -----------------------------
        [RequireAuthenticated]
        public async Task<OperationResultDto> UndoFileChanges(UndoFileChangesRequestDto request)
        {
            ILocalizer t = await _localizerFactory.CreateAsync();

            // A missing project name or path is answered with a localized failure before any Git
            // work; ProjectId and TaskId are not checked here.
            if (request is null || string.IsNullOrWhiteSpace(request.ProjectName) || string.IsNullOrWhiteSpace(request.RelativeFilePath))
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = t.T(LocalStringKey.Coding_InvalidUndoFileRequest)
                };
            }

            try
            {
                string repoRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                // The task's base branch decides which fork point the file is reverted to.
                string mainBranchName = await ResolveTaskBaseBranchAsync(request.ProjectId, request.TaskId);
                _gitAccessor.DiscardFileChangesBackToForkPointFromMain(repoRoot, request.RelativeFilePath, mainBranchName);

                // Regenerate backend-specific output files for this file (e.g., @managers client TS) using current working tree.
                GenerateFrontEndFileFromBackendRequestDto regenRequest = new()
                {
                    ProjectName = request.ProjectName,
                    RelativeFilePath = request.RelativeFilePath
                };
                // Only ChangedFiles of the result is used, and only to extend the message.
                CSharpApiGenerationResultDto regenResult = await GenerateForFileAsync(regenRequest);

                string message = string.Format(t.T(LocalStringKey.Coding_RevertedFileChanges), request.RelativeFilePath);
                // For example, ChangedFiles [A.ts, B.ts] appends the regenerated-files text filled
                // with "A.ts, B.ts".
                if (regenResult.ChangedFiles.Any())
                    message += " " + string.Format(t.T(LocalStringKey.Coding_RegeneratedFiles), string.Join(", ", regenResult.ChangedFiles));

                return new OperationResultDto
                {
                    Success = true,
                    Message = message
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        // -----------------------------
        // Undo All Task Changes
        // -----------------------------
        [RequireAuthenticated]
        public async Task<OperationResultDto> UndoAllTaskChanges(UndoAllTaskChangesRequestDto request)
        {
            ILocalizer t = await _localizerFactory.CreateAsync();

            try
            {
                string repoPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

                string mainBranchName = await ResolveTaskBaseBranchAsync(request.ProjectId, request.TaskId);
                // Discards every change in the repository back to the fork point. If this throws,
                // the outer catch reports failure and the cloud step never runs.
                _gitAccessor.DiscardAllChangesBackToForkPointFromMain(repoPath, mainBranchName);
                // Stays true when no cloud call is made, so in that case the result reflects only
                // the Git revert.
                bool configSuccess = true;

                // Config diffs are cleared only when both ids are set; with an empty ProjectId the
                // method succeeds after the Git revert alone.
                if (request.ProjectId != Guid.Empty && request.TaskId != Guid.Empty)
                {
                    try
                    {
                        ClearTaskConfigDiffsRequestDto clearConfigsRequest = new()
                        {
                            ProjectId = request.ProjectId,
                            TaskId = request.TaskId
                        };

                        // Asks the cloud TaskManager to run ClearTaskConfigDiffs for this project
                        // and task.
                        OperationResultDto configResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                            "TaskManager",
                            "ClearTaskConfigDiffs",
                            clearConfigsRequest,
                            false,
                            false
                        );

                        configSuccess = configResult.Success;
                    }
                    catch
                    {
                        // A cloud failure does not undo the Git revert. It only turns Success
                        // false, while the message still says all changes were reverted.
                        configSuccess = false;
                    }
                }

                return new OperationResultDto
                {
                    Success = configSuccess,
                    Message = string.Format(t.T(LocalStringKey.Coding_AllUncommittedChangesReverted), request.ProjectName)
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        // -----------------------------
        // NuGet Search
        // -----------------------------
        [RequireAuthenticated]
        public async Task<NugetPackageSearchResultDto> SearchNugetPackages(NugetPackageSearchRequestDto request)
        {
            // Passes the request straight to the package engine, with no normalization or project
            // lookup here; the npm search below works the same way.
            NugetPackageSearchResultDto result = await _packageEngine.SearchNugetPackagesAsync(request);
            return result;
        }

        // -----------------------------
        // NPM Search
        // -----------------------------
        [RequireAuthenticated]
        public async Task<NpmPackageSearchResultDto> SearchNpmPackages(NpmPackageSearchRequestDto request)
        {
            NpmPackageSearchResultDto result = await _packageEngine.SearchNpmPackagesAsync(request);
            return result;
        }

        // -----------------------------
        // Unified Package Install
        // -----------------------------
        [RequireAuthenticated]
        public async Task<PackageManagerInstallResultDto> InstallPackages(PackageManagerInstallRequestDto request)
        {
            ILocalizer t = await _localizerFactory.CreateAsync();
            // Collects cleaned entries. Null or blank identifiers are skipped, values are trimmed,
            // and a blank Version or Purpose becomes null. For example, " Serilog " with Version "
            // " becomes Serilog with no version.
            List<PackageInstallPackageDto> normalized = new();
            if (request.Packages is { Count: > 0 })
            {
                foreach (PackageInstallPackageDto pkg in request.Packages)
                {
                    if (pkg is null || string.IsNullOrWhiteSpace(pkg.PackageIdentifier))
                        continue;
                    normalized.Add(new PackageInstallPackageDto
                    {
                        PackageIdentifier = pkg.PackageIdentifier.Trim(),
                        Version = string.IsNullOrWhiteSpace(pkg.Version) ? null : pkg.Version.Trim(),
                        Purpose = string.IsNullOrWhiteSpace(pkg.Purpose) ? null : pkg.Purpose.Trim()
                    });
                }
            }

            // A null or empty Packages list, or one holding only blank entries, fails here before
            // any project file is looked up.
            if (normalized.Count == 0)
            {
                return new PackageManagerInstallResultDto
                {
                    Ecosystem = request.Ecosystem,
                    Success = false,
                    Message = "No packages were provided.",
                    NormalizedPackages = new List<PackageInstallPackageDto>()
                };
            }

            if (request.Ecosystem == PackageEcosystem.NuGet)
            {
                string basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                // Returns null only when TargetProject is blank; an invalid TargetProject throws
                // instead of falling back.
                string? targetCsproj = ResolveTargetCsprojPath(basePath, request.TargetProject);

                if (targetCsproj is null)
                {
                    // Fallback order is Services/App.Api/App.Api.csproj first, then the first
                    // .csproj under Services that is not inside a bin or obj folder.
                    string localApi = Path.Combine(basePath, "Services", "App.Api", "App.Api.csproj");
                    if (File.Exists(localApi))
                        targetCsproj = localApi;
                    else
                    {
                        string servicesPath = Path.Combine(basePath, "Services");
                        if (Directory.Exists(servicesPath))
                        {
                            // Which project is picked when several exist depends on the
                            // enumeration order Directory.GetFiles returns.
                            targetCsproj = Directory.GetFiles(servicesPath, "*.csproj", SearchOption.AllDirectories)
                                .FirstOrDefault(p =>
                                    !p.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}") &&
                                    !p.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"));
                        }
                    }
                }

                // This method has no try/catch, so this exception, like those from
                // ResolveTargetCsprojPath, reaches the caller.
                if (targetCsproj is null)
                    throw new FileNotFoundException(string.Format(t.T(LocalStringKey.Coding_CouldNotFindCsproj), request.ProjectName, basePath));

                // The single-package fields are set empty and every package goes in Packages. A
                // missing version becomes an empty string for NuGet.
                AddNugetPackageRequestDto addRequest = new()
                {
                    ProjectName = request.ProjectName,
                    TargetProject = request.TargetProject,
                    PackageId = string.Empty,
                    Version = string.Empty,
                    Packages = normalized.Select(p => new NugetPackageToAddDto
                    {
                        PackageId = p.PackageIdentifier,
                        Version = p.Version ?? string.Empty
                    }).ToList()
                };

                AddNugetPackageResultDto nugetResult = await _packageEngine.AddNugetPackageAsync(addRequest, targetCsproj);
                // ResolvedTargetProject is relative to the root with forward slashes. For example,
                // /repo/Services/App.Api/App.Api.csproj under /repo gives
                // Services/App.Api/App.Api.csproj.
                return new PackageManagerInstallResultDto
                {
                    Ecosystem = request.Ecosystem,
                    Success = nugetResult.Success,
                    Message = nugetResult.Message,
                    NugetResult = nugetResult,
                    NormalizedPackages = normalized,
                    ResolvedTargetProject = Path.GetRelativePath(basePath, targetCsproj).Replace('\\', '/')
                };
            }

            if (request.Ecosystem == PackageEcosystem.Npm)
            {
                string basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                // Throws when no usable package.json is found.
                string packageJsonPath = ResolveFrontendPackageJsonPath(basePath, t, request.ProjectName);

                // Unlike the NuGet branch, a missing npm version stays null.
                AddNpmPackageRequestDto addRequest = new()
                {
                    ProjectName = request.ProjectName,
                    PackageName = string.Empty,
                    Version = string.Empty,
                    Packages = normalized.Select(p => new NpmPackageToAddDto
                    {
                        PackageName = p.PackageIdentifier,
                        Version = p.Version
                    }).ToList()
                };
                AddNpmPackageResultDto npmResult = await _packageEngine.AddNpmPackageAsync(addRequest, packageJsonPath);
                return new PackageManagerInstallResultDto
                {
                    Ecosystem = request.Ecosystem,
                    Success = npmResult.Success,
                    Message = npmResult.Message,
                    NpmResult = npmResult,
                    NormalizedPackages = normalized
                };
            }

            // Any other ecosystem value returns a failure that still carries the cleaned package
            // list.
            return new PackageManagerInstallResultDto
            {
                Ecosystem = request.Ecosystem,
                Success = false,
                Message = "Unsupported ecosystem.",
                NormalizedPackages = normalized
            };
        }

        /// <summary>
        /// Turns an optional TargetProject into an absolute path to an existing .csproj inside the
        /// root. It returns null only for a blank value and throws for everything it rejects. The
        /// trim applies only to the Contracts.Dto alias test; other values are combined as given.
        /// </summary>
        private static string? ResolveTargetCsprojPath(string projectRoot, string? targetProject)
        {
            if (string.IsNullOrWhiteSpace(targetProject))
                return null;

            // Friendly name -> canonical path.
            if (string.Equals(targetProject.Trim(), "Contracts.Dto", StringComparison.OrdinalIgnoreCase))
                targetProject = "Services/Contracts.Dto/Contracts.Dto.csproj";

            string normalizedRoot = Path.GetFullPath(projectRoot);
            string candidate = Path.GetFullPath(Path.Combine(normalizedRoot, targetProject));

            // Guard against path traversal out of the project directory.
            if (!IsPathWithinRoot(normalizedRoot, candidate))
                throw new InvalidOperationException($"TargetProject must be within the project directory: '{targetProject}'.");

            // Only the extension and the file's existence are checked; the file content is not
            // read.
            if (!candidate.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"TargetProject must be a .csproj path: '{targetProject}'.");

            if (!File.Exists(candidate))
                throw new FileNotFoundException($"TargetProject csproj not found: '{targetProject}'.");

            return candidate;
        }

        /// <summary>
        /// Appending the separator makes /repo2/a fail for root /repo. The root itself (/repo) also
        /// fails, since it lacks the trailing separator. The comparison ignores case on every
        /// platform.
        /// </summary>
        private static bool IsPathWithinRoot(string root, string path)
        {
            string normalizedRoot = Path.GetFullPath(root);
            if (!Path.EndsInDirectorySeparator(normalizedRoot))
                normalizedRoot += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers react-app/package.json. Otherwise it takes the first package.json anywhere under
        /// the root outside node_modules, in enumeration order, and throws if none exists.
        /// </summary>
        private static string ResolveFrontendPackageJsonPath(string basePath, ILocalizer t, string projectName)
        {
            string localReactPackageJson = Path.Combine(basePath, "react-app", "package.json");
            string? packageJsonPath = File.Exists(localReactPackageJson) ? localReactPackageJson : null;

            if (packageJsonPath is null)
            {
                packageJsonPath = Directory.GetFiles(basePath, "package.json", SearchOption.AllDirectories)
                    .FirstOrDefault(p => !p.Contains($"{Path.DirectorySeparatorChar}node_modules{Path.DirectorySeparatorChar}"));
            }

            if (packageJsonPath is null)
                throw new FileNotFoundException(string.Format(t.T(LocalStringKey.Coding_CouldNotFindPackageJson), projectName, basePath));

            return packageJsonPath;
        }

        // -----------------------------
        // ShadCN (search/view/add)
        // -----------------------------
        [RequireAuthenticated]
        public async Task<ShadcnToolResultDto> Shadcn(ShadcnToolRequestDto request)
        {
            // A null Operation becomes empty and falls through to the unsupported result. Matching
            // ignores case and surrounding spaces, so " add " runs Add.
            string op = (request.Operation ?? string.Empty).Trim();

            // Hard-coded React app subproject (same convention as other FE operations).
            string basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            // The folder's existence is not checked here; each engine call receives the path as
            // given.
            string reactProjectRoot = Path.Combine(basePath, "react-app");

            if (string.Equals(op, "Search", StringComparison.OrdinalIgnoreCase))
            {
                ShadcnToolResultDto searchResult = await _shadcnEngine.SearchAsync(reactProjectRoot, request);
                return searchResult;
            }

            if (string.Equals(op, "View", StringComparison.OrdinalIgnoreCase))
            {
                ShadcnToolResultDto viewResult = await _shadcnEngine.ViewAsync(reactProjectRoot, request);
                return viewResult;
            }

            if (string.Equals(op, "Add", StringComparison.OrdinalIgnoreCase))
            {
                ShadcnToolResultDto addResult = await _shadcnEngine.AddAsync(reactProjectRoot, request);
                return addResult;
            }

            return new ShadcnToolResultDto
            {
                Success = false,
                Operation = op,
                Message = "Unsupported ShadCN tool operation. Use Search, View, or Add."
            };
        }

        // -----------------------------
        // SHARED: TryGetManagerService
        // -----------------------------
        private ServiceContext? TryGetManagerService(string relativeFilePath)
        {
            // Matches by substring on lowercased, normalized paths, so the Managers folder may
            // appear anywhere in the file path. The first service in _global.Services order wins,
            // services with a blank ManagersRelative are skipped, and null means no match.
            string normalizedRelativeFilePath = PathUtility.NormalizePath(relativeFilePath).ToLowerInvariant();

            return _global.Services.FirstOrDefault(s =>
                !string.IsNullOrWhiteSpace(s.ManagersRelative) &&
                normalizedRelativeFilePath.Contains(PathUtility.NormalizePath(s.ManagersRelative).ToLowerInvariant())
            );
        }

        // -----------------------------
        // SHARED: InitializeCodegenWorkspaceAsync
        // -----------------------------
        private async Task InitializeCodegenWorkspaceAsync(string projectName)
        {
            // Root first, then workspace, then the optional Local service;
            // AddOptionalLocalProjectIfExists depends on RootDir already being set.
            _global.RootDir = ProjectPathHelper.GetProjectRoot(projectName);
            await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());
            AddOptionalLocalProjectIfExists(_global);
        }

        // -----------------------------
        // SHARED: RegenerateEnumsAndDtosIfChangedAsync
        // -----------------------------
        private async Task<List<string>> RegenerateEnumsAndDtosIfChangedAsync()
        {
            List<string> changedFiles = new();

            List<CSharpFile> domainFiles = (await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDomainProjFullPath())).ToList();
            // Enums.ts is written unconditionally and always reported, without comparing against
            // the existing file.
            string newEnums = _codeGen.BuildEnumsFile(domainFiles);
            string enumsOutput = Path.Combine(_global.GetTsOutputDir(), "Enums.ts");
            File.WriteAllText(enumsOutput, newEnums);
            changedFiles.Add("Enums.ts");

            // Reuses the domain files already read, so the domain project is loaded only once on
            // this path.
            changedFiles.AddRange(await RegenerateDtosIfChangedAsync(domainFiles));

            return changedFiles;
        }

        private async Task<List<string>> RegenerateDtosIfChangedAsync(List<CSharpFile>? domainFiles = null)
        {
            // Loads the domain files only when the caller did not pass them.
            domainFiles ??= (await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDomainProjFullPath())).ToList();
            List<CSharpFile> dtoFiles = (await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDtoProjFullPath())).ToList();
            // Enum names from the domain project are handed to the DTO builder together with the
            // DTO files.
            HashSet<string> enumNames = domainFiles.SelectMany(f => f.Enums).Select(e => e.Name).ToHashSet();
            string newDtos = _codeGen.BuildDtosFile(dtoFiles, enumNames);
            string dtosOutput = Path.Combine(_global.GetTsOutputDir(), "AppDtos.ts");
            File.WriteAllText(dtosOutput, newDtos);

            // Always reports AppDtos.ts, since the file is rewritten on every call.
            return new List<string> { "AppDtos.ts" };
        }

        // -----------------------------
        // SHARED: RegenerateManagersForFileIfChangedAsync
        // -----------------------------
        private async Task<List<string>> RegenerateManagersForFileIfChangedAsync(string fullPath, string serviceName)
        {
            List<string> changedFiles = new();

            // A missing source file, or one Roslyn does not return, gives an empty list rather
            // than an error.
            if (!File.Exists(fullPath))
                return changedFiles;

            CSharpFile file = await _roslyn.GetFileByPathAsync(fullPath);
            if (file is null) return changedFiles;

            // Writes one output per qualifying class, named after it; for example, class
            // CodingManager writes CodingManager.ts.
            foreach (CSharpClass cls in file.Classes.Where(IsGeneratedManagerClass))
            {
                string managerFileName = cls.Name + ".ts";
                string newTs = _codeGen.BuildManagerForClass(cls, serviceName);
                string output = Path.Combine(_global.GetTsOutputDir(), managerFileName);
                File.WriteAllText(output, newTs);
                changedFiles.Add(managerFileName);
            }

            return changedFiles;
        }

        private List<string> DeleteGeneratedManagerFiles(IEnumerable<string> managerClassNames)
        {
            // Only files that existed and were deleted are returned, so Git is never given names
            // that had no output; empty input returns an empty list.
            List<string> removed = new();
            foreach (string className in managerClassNames)
            {
                string fileName = className + ".ts";
                string outputPath = Path.Combine(_global.GetTsOutputDir(), fileName);
                if (!File.Exists(outputPath)) continue;
                File.Delete(outputPath);
                removed.Add(fileName);
            }
            return removed;
        }

        private async Task<HashSet<string>> GetManagerClassNamesForFileAsync(string fullPath)
        {
            CSharpFile file = await _roslyn.GetFileByPathAsync(fullPath);
            // A null file yields an empty case-insensitive set, so DeleteFile then removes
            // nothing.
            if (file is null) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return file.Classes.Where(IsGeneratedManagerClass).Select(c => c.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is the single test for which classes own a generated .ts file. Regeneration and
        /// deletion both use it, so they agree, and all five conditions must hold.
        /// </summary>
        private static bool IsGeneratedManagerClass(CSharpClass c) => c.Accessibility == AccessibilityEnum.Public &&
                c.Name.EndsWith("Manager", StringComparison.OrdinalIgnoreCase) &&
                !c.IsAbstract &&
                c.ImplementsIManagerService &&
                !c.IsServiceOnlyManager;

        /// <summary>
        /// Registers the Local service with its four folder paths only when
        /// Services/App.Local/App.Local.csproj exists under RootDir. It is skipped if a service
        /// named Local (in any case) is already present, so repeated calls add it at most once.
        /// </summary>
        private void AddOptionalLocalProjectIfExists(GlobalSystemContext global)
        {
            string originalRelative = PathUtility.CombineAndNormalize(
                "Services", "App.Local", "App.Local.csproj");

            string localProjPath = Path.Combine(global.RootDir, originalRelative);

            if (File.Exists(localProjPath))
            {
                if (!global.Services.Any(s => s.Name.Equals("Local", StringComparison.OrdinalIgnoreCase)))
                {
                    global.Services.Add(new ServiceContext("Local", originalRelative)
                    {
                        ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Managers"),
                        EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Engines"),
                        AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Accessors"),
                        UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Utilities")
                    });
                }
            }
        }

        // -----------------------------
        // SHARED: IsGeneratedTsFile
        // -----------------------------
        private bool IsGeneratedTsFile(string relativePath)
        {
            // A path counts as generated only if it starts with TsOutputRelative and the file is
            // Enums.ts, AppDtos.ts or has manager anywhere in its name. Both sides are lowercased
            // first.
            string normalized = PathUtility.NormalizePath(relativePath).ToLowerInvariant();
            string tsOutputPath = PathUtility.NormalizePath(_global.TsOutputRelative).ToLowerInvariant();

            if (!normalized.StartsWith(tsOutputPath)) return false;

            string file = Path.GetFileName(normalized);
            return file == "enums.ts" || file == "appdtos.ts" || file.ToLower().Contains("manager");
        }

        // -----------------------------
        // SHARED: GetGeneratedFileMessage
        // -----------------------------
        private string GetGeneratedFileMessage(ILocalizer t, string relativePath)
        {
            string normalized = PathUtility.NormalizePath(relativePath).ToLowerInvariant();
            string file = Path.GetFileName(normalized);

            // The message is chosen by file name. A name containing manager but not ending in
            // manager.ts, such as managerutils.ts, gets the generic text.
            if (file == "enums.ts")
            {
                return t.T(LocalStringKey.Coding_GeneratedFileEnumsCannotModify);
            }

            if (file == "appdtos.ts")
            {
                return t.T(LocalStringKey.Coding_GeneratedFileDtosCannotModify);
            }

            if (file is not null && file.EndsWith("manager.ts"))
            {
                return t.T(LocalStringKey.Coding_GeneratedFileManagersCannotModify);
            }

            return t.T(LocalStringKey.Coding_GeneratedFileGenericCannotModify);
        }

        /// <summary>
        /// Counts newline characters plus one: "a\nb" gives 2, "a\n" also gives 2, and null or
        /// empty gives 0.
        /// </summary>
        private static int CountLines(string content)
        {
            if (string.IsNullOrEmpty(content)) return 0;
            int count = 1, start = 0;
            // start moves one past each newline found, so the next search begins after it and no
            // newline is counted twice.
            while ((start = content.IndexOf('\n', start)) != -1) { count++; start++; }
            return count;
        }
    }
}
