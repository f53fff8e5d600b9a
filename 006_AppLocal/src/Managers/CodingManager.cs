/*
 * Serves authenticated requests from a local coding view: it starts coding-agent chat threads,
 * builds and edits project configuration, commits and pushes the local git repository, and returns
 * file trees and diffs. Most methods turn a project name into a local root through
 * ProjectPathHelper, then combine local engines and accessors with cloud lookups made through
 * _cloudServiceAccessor by manager and method name. Task lookups decide which base branch trees
 * and diffs are compared against, and which config diffs are laid over the project's saved values.
 * The tree methods write _global.RootDir before using _global, so that shared field holds the root
 * of whichever project was handled last.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.ServiceInvoker;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Logic;
using Contracts.Dto;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AppDbLogic = Contracts.Domain.Database;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Domain.Logic.PackageAnalysis;
using Contracts.Domain.Logic.PackageJson;
using Contracts.Domain.Logic.Startup;
using Contracts.Dto.Chat.Runner;
using Contracts.Dto.DataTransfer;
using Contracts.Dto.Deployment;
using Contracts.Dto.Tasks;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
namespace App.Local.Managers;
/// <summary>
/// Orchestrates local git operations like committing and pushing changes.
/// </summary>
public partial class CodingManager : IManagerService
{
    private readonly ILogger<CodingManager> _logger;
    private readonly CodeGenEngine _codeGen;
    private readonly DirectoryEngine _directoryEngine;
    private readonly RoslynAccessor _roslyn;
    private readonly SemanticNavigationEngine _semanticNavigationEngine;
    /// <summary>
    /// Shared layout context built once in the constructor; its RootDir is overwritten on each tree
    /// request, so anything reading it must run after that assignment in the same call.
    /// </summary>
    private readonly GlobalSystemContext _global;
    private readonly ArchitectureEngine _architectureEngine;
    private readonly FileSystemAccessor _fileSystemAccessor;
    private readonly ShadcnEngine _shadcnEngine;
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly LocalUserContextService _userContext;
    private readonly LocalGitRepositoryAccessor _gitAccessor;
    private readonly FileTextEngine _fileTextEngine;
    private readonly SourceControlEngine _sourceControlEngine;
    private readonly ConfigEngine _configEngine;
    private readonly UnifiedDiffEngine _diffEngine;
    private readonly PackageManagementEngine _packageEngine;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly LocalizerFactory _localizerFactory;

    public CodingManager(
        ILogger<CodingManager> logger,
        CodeGenEngine codeGen,
        DirectoryEngine directoryEngine,
        RoslynAccessor roslyn,
        SemanticNavigationEngine semanticNavigationEngine,
        ArchitectureEngine architectureEngine,
        FileSystemAccessor fileSystemAccessor,
        ShadcnEngine shadcnEngine,
        CloudServiceAccessor cloudServiceAccessor,
        LocalUserContextService userContext,
        LocalGitRepositoryAccessor gitAccessor,
        FileTextEngine fileTextEngine,
        SourceControlEngine sourceControlEngine,
        ConfigEngine configEngine,
        UnifiedDiffEngine diffEngine,
        PackageManagementEngine packageEngine,
        IHttpContextAccessor httpContextAccessor,
        LocalizerFactory localizerFactory)
    {
        _logger = logger;
        _codeGen = codeGen;
        _directoryEngine = directoryEngine;
        _roslyn = roslyn;
        _semanticNavigationEngine = semanticNavigationEngine;
        _architectureEngine = architectureEngine;
        _fileSystemAccessor = fileSystemAccessor;
        _shadcnEngine = shadcnEngine;
        _cloudServiceAccessor = cloudServiceAccessor;
        _fileTextEngine = fileTextEngine;
        // Every path below is relative to the project root, for example the solution at
        // Services/Services.sln and the TypeScript output under react-app/src/api, so the same
        // context fits any project once RootDir is set.
        _global = new GlobalSystemContext(string.Empty)
        {
            SolutionRelative = PathUtility.CombineAndNormalize("Services", "Services.sln"),
            ContractsDomainProjRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Contracts.Domain.csproj"),
            ContractsDtoProjRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Dto", "Contracts.Dto.csproj"),
            EnumsDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Enums"),
            DtosDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Dto"),
            LogicDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Logic"),
            DatabaseDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Database"),
            ReactRootRelative = "react-app",
            TsOutputRelative = PathUtility.CombineAndNormalize("react-app", "src", "api"),
            ReactViewsRelative = PathUtility.CombineAndNormalize("react-app", "src", "views"),
            ReactStoresRelative = PathUtility.CombineAndNormalize("react-app", "src", "stores"),
            ReactComponentsRelative = PathUtility.CombineAndNormalize("react-app", "src", "components"),
            Services =
            {
                new ServiceContext(
                    "Api",
                    RelativeProjPath:PathUtility.CombineAndNormalize("Services", "App.Api", "App.Api.csproj"))
                {
                    // The single registered service, "Api", gets its managers, engines, accessors
                    // and utilities folders under Services/App.Api.
                    ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Managers"),
                    EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Engines"),
                    AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Accessors"),
                    UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Utilities"),
                }
            }
        };
        _userContext = userContext;
        _gitAccessor = gitAccessor;
        _packageEngine = packageEngine;
        _sourceControlEngine = sourceControlEngine;
        _configEngine = configEngine;
        _diffEngine = diffEngine;
        _httpContextAccessor = httpContextAccessor;
        _localizerFactory = localizerFactory;
    }

    [RequireAuthenticated]
    public async Task<InitiateChatResponseDto> InitiateChat(InitiateCodingChatDto request)
    {
        // The thread is created in the cloud as a coding-agent thread, linked to the task from the
        // start when the request carries one.
        var createRes = await _cloudServiceAccessor.InvokeCloudMethodAsync<CreateThreadResponseDto>("ThreadRunnerManager", "CreateThread", new CreateThreadRequestDto
        {
            ProjectId = request.ProjectId,
            // Coding-view agent.
            AgentType = AgentType.CodingAgent,
            TaskId = request.TaskId,
        });

        // A null cloud reply becomes Success false with an empty ThreadId, and that empty id fails
        // Guid.TryParse below, so no task association is attempted.
        var response = new InitiateChatResponseDto
        {
            Success = createRes?.Success ?? false,
            ThreadId = createRes?.ThreadId ?? string.Empty,
            Message = createRes?.Message,
            IsOutOfTokens = createRes?.IsOutOfTokens ?? false
        };

        // If the chat is for an existing task, associate the thread with the task.
        if (request.TaskId.HasValue && Guid.TryParse(response.ThreadId, out var threadId))
        {
            // The result of this call is not inspected, so the returned response reflects only the
            // thread creation.
            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("TaskManager", "AddThreadToTask", new AddThreadToTaskRequestDto
            {
                ProjectId = request.ProjectId,
                ThreadId = threadId,
                TaskId = request.TaskId.Value
            });
        }

        return response;
    }


    /// <summary>
    /// Gets all configuration values for a project, preferring diff-modified values over base project values.
    /// </summary>
    /// <param name="request">The request containing the project ID and optional task ID</param>
    /// <returns>A list of all configuration values merged with task diffs</returns>
    [RequireAuthenticated]
    public async Task<GetAllConfigsResponseDto> GetAllConfigsAsync(GetAllConfigsRequestDto request)
    {
        // Saved project config values form the base view; a task's diffs, if any, are laid over
        // them below.
        var projectFull = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>("ProjectManager", "GetProjectFull", new ProjectIdDto { ProjectId = request.ProjectId });

        // Entries are keyed by the (Name, Type) pair, so the same name may appear once per config
        // type, and ToDictionary throws on a repeated pair; secret values are blanked so only
        // their metadata leaves this method.
        var configMap = projectFull.ConfigValues.ToDictionary(
            c => (c.Name, c.Type),
            c => new ConfigItemDto
            {
                Name = c.Name,
                Value = c.IsSecret ? null : c.Value,
                Type = c.Type,
                IsSecret = c.IsSecret,
                SecretId = c.SecretId,
                Description = c.Description
            });

        // TaskId arrives as a string and Guid.Parse throws on any non-blank value that is not a
        // GUID.
        if (!string.IsNullOrWhiteSpace(request.TaskId))
        {
            var taskDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto>("TaskManager", "GetTask", new TaskRequestDto
            {
                ProjectId = request.ProjectId,
                TaskId = Guid.Parse(request.TaskId)
            });

            // The overlay is either the task's draft diffs or its Version's diffs, as chosen by
            // SelectConfigDiffOverlay.
            foreach (var diff in SelectConfigDiffOverlay(projectFull, taskDto))
            {
                // Environment diffs describe other targets' settings and do not change reads here.
                if (DevelopmentEnvironmentBinding.OwnsConfig(diff.Value.Name, diff.Value.Type)) continue;

                // For a removal the key is taken from the map's existing keys; when none matches,
                // FirstOrDefault yields the default tuple and the Remove below targets that.
                var replicateKey = diff.Operation == ConfigDiffOperation.Remove
                    ? configMap.Keys.FirstOrDefault(k => k.Name == diff.Value.Name && k.Type == diff.Value.Type)
                    : (diff.Value.Name, diff.Value.Type);

                if (diff.Operation == ConfigDiffOperation.Remove)
                {
                    configMap.Remove(replicateKey);
                }
                else
                {
                    // Database configs follow their own rule: secret diffs are skipped entirely,
                    // and an existing entry keeps its Value while only its Description and, when
                    // the diff has them, its ServiceConnections are replaced.
                    if (diff.Value.Type == ConfigType.Database)
                    {
                        if (diff.Value.IsSecret) continue;

                        replicateKey = (diff.Value.Name, diff.Value.Type);
                        var existing = configMap.TryGetValue(replicateKey, out var cfg) ? cfg : null;

                        if (existing != null)
                        {
                            existing.Description = diff.Description ?? existing.Description;
                            // A null ServiceConnections list in the diff leaves the existing
                            // connections as they were rather than clearing them.
                            if (diff.Value.ServiceConnections != null)
                            {
                                existing.ServiceConnections = diff.Value.ServiceConnections
                                    .Select(sc => new ServiceConnectionItemDto
                                    {
                                        ServiceName = sc.ServiceName,
                                        ConnectionString = sc.ConnectionString
                                    }).ToList();
                            }
                        }
                        else
                        {
                            // A database diff with no base entry adds a new one carrying the
                            // diff's value and a copy of its connections.
                            configMap[replicateKey] = new ConfigItemDto
                            {
                                Name = diff.Value.Name,
                                Value = diff.Value.Value,
                                Type = diff.Value.Type,
                                IsSecret = diff.Value.IsSecret,
                                SecretId = diff.Value.SecretId,
                                Description = diff.Description,
                                ServiceConnections = diff.Value.ServiceConnections?
                                    .Select(sc => new ServiceConnectionItemDto
                                    {
                                        ServiceName = sc.ServiceName,
                                        ConnectionString = sc.ConnectionString
                                    }).ToList()
                            };
                        }
                    }
                    else
                    {
                        replicateKey = (diff.Value.Name, diff.Value.Type);
                        var existing = configMap.TryGetValue(replicateKey, out var cfg) ? cfg : null;

                        if (existing != null)
                        {
                            // A secret diff blanks the value; otherwise a null diff value keeps
                            // the old one. Example: existing "a" with diff value null stays "a",
                            // and with diff value "b" becomes "b".
                            existing.Value = diff.Value.IsSecret ? null : (diff.Value.Value ?? existing.Value);
                            existing.IsSecret = diff.Value.IsSecret;
                            existing.Description = diff.Description ?? existing.Description;
                        }
                        else
                        {
                            // A new non-database entry follows the same rule, so a new secret is
                            // listed with no value.
                            configMap[replicateKey] = new ConfigItemDto
                            {
                                Name = diff.Value.Name,
                                Value = diff.Value.IsSecret ? null : diff.Value.Value,
                                Type = diff.Value.Type,
                                IsSecret = diff.Value.IsSecret,
                                SecretId = diff.Value.SecretId,
                                Description = diff.Description,
                            };
                        }
                    }
                }
            }
        }

        // The merged view is the dictionary's values, one entry per (Name, Type) pair.
        var configs = configMap.Values.ToList();
        return new GetAllConfigsResponseDto { Configs = configs };
    }

    /// <summary>
    /// Updates a configuration value for a project, optionally recording it as a task diff.
    /// </summary>
    /// <param name="request">The request containing the project ID, config details, value, and optional task ID</param>
    /// <returns>Operation result indicating success or failure</returns>
    [RequireAuthenticated]
    public async Task<OperationResultDto> UpdateConfigAsync(UpdateConfigRequestDto request)
    {
        // The localizer is created before the try block, so a failure here propagates to the
        // caller.
        var localizer = await _localizerFactory.CreateAsync();
        AppDbLogic.Project project;
        try
        {
            // The project is read as the database Project shape to get its flow flag, name and
            // saved config values.
            project = await _cloudServiceAccessor.InvokeCloudMethodAsync<AppDbLogic.Project>(
                "ProjectManager",
                "GetProjectFull",
                new ProjectIdDto { ProjectId = request.ProjectId });
        }
        catch (Exception ex) when (ex is not UserFacingException)
        {
            // Only errors not meant for the user are logged and replaced with a localized failure;
            // UserFacingException passes through the filter and propagates unchanged.
            _logger.LogWarning(
                ex,
                "Saving config {ConfigName} failed: the project could not be loaded.",
                request.Name);
            return OperationResultDto.Failure(
                localizer.T(LocalStringKey.Coding_ConfigSaveUnreachable));
        }

        // In projects using the version flow, configs owned by the development environment binding
        // cannot be edited here.
        if (project.UseVersionFlow
            && DevelopmentEnvironmentBinding.OwnsConfig(request.Name, request.Type))
        {
            return OperationResultDto.Failure(
                "Manage your Test environment's service configuration in Publisher.");
        }

        // Use GetProjectRoot to get the normalized project root path
        var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);

        // The stored description is kept when the request does not send one.
        var existingConfig = project.ConfigValues?.FirstOrDefault(c => c.Name == request.Name && c.Type == request.Type);
        var description = request.Description ?? existingConfig?.Description;

        // The config value carries name, type, secrecy and description; the value written to files
        // is passed separately to the engine calls below.
        var configValue = new ConfigValue(request.Name, request.Type, null, request.IsSecret, null, description);
        // The raw secret is kept apart so it goes only into the task diff's SecretValue, never
        // into the local files.
        var secretValue = request.IsSecret ? request.Value : null;

        // Write the local config files first, then record the diff on the task.
        var fileValue = request.Value;
        // Environment variable values are converted before writing, and the converted form, not
        // the raw request value, is also what the task diff records.
        if (request.Type == ConfigType.EnvironmentVariable)
            fileValue = EnvStringConverter.ToEnvSafeString(fileValue);

        // A removal deletes the key from the local files and clears fileValue, so the recorded
        // diff carries no value.
        if (request.Operation == ConfigDiffOperation.Remove)
        {
            _configEngine.DeleteConfigKeyFromFiles(projectRoot, configValue);
            fileValue = null;
        }
        else if (request.IsSecret)
        {
            // A secret gets a null value in the files while its key is still upserted, and
            // fileValue is cleared so the diff records no plain value.
            _configEngine.SetConfigValueInFiles(projectRoot, configValue, null);
            _configEngine.UpsertConfigKeyInFiles(projectRoot, configValue);
            fileValue = null;
        }
        else
        {
            _configEngine.SetConfigValueInFiles(projectRoot, configValue, fileValue);
            _configEngine.UpsertConfigKeyInFiles(projectRoot, configValue);
        }

        // Without a non-empty task id only the local files change and the method reports success.
        if (request.TaskId.HasValue && request.TaskId.Value != Guid.Empty)
        {
            // The diff goes to the cloud after the files are written, so a failed recording
            // returns a failure while the local file edits remain in place.
            var configDiffRequest = new Contracts.Dto.Tasks.AddConfigDiffToTaskRequestDto
            {
                ProjectId = request.ProjectId,
                TaskId = request.TaskId.Value,
                Operation = request.Operation,
                ConfigName = request.Name,
                Description = description,
                Type = request.Type,
                ConfigValue = request.IsSecret ? null : fileValue,
                SecretValue = request.IsSecret && request.Operation != ConfigDiffOperation.Remove ? secretValue : null,
                IsSecret = request.IsSecret
            };

            try
            {
                var resultTask = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "TaskManager",
                    "AddConfigDiffToTask",
                    configDiffRequest);
                // A null or unsuccessful cloud result turns into a failure carrying the cloud
                // message when there is one, or a fixed fallback text.
                if (resultTask is null || !resultTask.Success)
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = resultTask?.Message ?? "The configuration change could not be recorded for this task."
                    };
                }
            }
            catch (Exception diffRecordEx)
            {
                // Any exception from the recording call, user-facing or not, is logged and
                // reported with the same fixed message.
                _logger.LogWarning(diffRecordEx, "Recording config diff {ConfigName} on task {TaskId} failed.", request.Name, request.TaskId);
                return new OperationResultDto { Success = false, Message = "The configuration change could not be recorded for this task." };
            }
        }

        return await Task.FromResult(new OperationResultDto { Success = true, Message = localizer.T(LocalStringKey.Coding_ConfigUpdated) });
    }

    [RequireAuthenticated]
    public async Task<OperationResultDto> CommitAndPushChanges(CommitChangesRequestDto request)
    {
        // Created outside the try block, so only failures after this point become a failed result.
        var localizer = await _localizerFactory.CreateAsync();
        try
        {
            // Because this check sits inside the try, a null request comes back as a failed result
            // with the exception message instead of throwing.
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

            // A commit needs a signed-in user id, both to look up the git username and to get a
            // password below.
            if (!_userContext.UserId.HasValue)
            {
                throw new InvalidOperationException(localizer.T(LocalStringKey.Coding_AuthenticatedUserNotFoundForCommit));
            }

            // The user record supplies the username used for the push.
            var userDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>("UserManager", "GetUserByIdAsync", new UserIdDto() { UserId = _userContext.UserId.ToString() });

            // Stage and Commit locally
            _gitAccessor.StageAll(basePath);
            // The commit uses the author name and email from the request, not from the fetched
            // user record.
            _gitAccessor.Commit(basePath, request.CommitMessage, request.AuthorName, request.AuthorEmail);

            // The push runs inside the password callback; a blank password skips the push, leaving
            // the commit local while the method still reports success.
            await _sourceControlEngine.WithValidGitPassword(_userContext.UserId.Value, giteaPassword =>
            {
                if (!string.IsNullOrWhiteSpace(giteaPassword))
                {
                    // Pushes whatever branch is checked out at the project root.
                    _gitAccessor.Push(basePath, _gitAccessor.GetCurrentBranch(basePath), userDto.GiteaUsername,
                        giteaPassword);
                }

                return Task.FromResult(true);
            });

            return new OperationResultDto
            {
                Success = true,
                Message = localizer.T(LocalStringKey.Coding_ChangesCommittedSuccessfully)
            };
        }
        catch (Exception ex)
        {
            // Every failure, including argument and user-context errors, is returned as Success
            // false with the exception's message.
            return new OperationResultDto
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    [RequireAuthenticated]
    public async Task<FileTreeDirectoryDto> GetProjectFileTreeAsync(GetProjectFileTreeRequestDto request)
    {
        var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        // RootDir must be set before _global is used, since every relative path in the context
        // resolves against it.
        _global.RootDir = basePath;
        AddOptionalLocalProjectIfExists(_global);

        var node = _directoryEngine.ParseDirectory(basePath, basePath);
        var fileTreeDto = _architectureEngine.GetDtoFromDirectory(node);
        // A missing or malformed id parses to Guid.Empty, which ResolveTaskBaseBranchAsync treats
        // as no task and answers with "main".
        Guid.TryParse(request.ProjectId, out var projectId);
        Guid.TryParse(request.TaskId, out var taskId);
        var baseBranchName = await ResolveTaskBaseBranchAsync(projectId, taskId);
        // Changed files are computed for the whole repository against the base branch, then marked
        // on the tree nodes.
        var changedPathMap = _gitAccessor.GetChangedFileMap(basePath, baseBranchName);
        var fileTreeWithChangesDto = _architectureEngine.MarkChangeFiles(fileTreeDto, changedPathMap);

        return fileTreeWithChangesDto;
    }

    [RequireAuthenticated]
    public async Task<FileTreeDirectoryDto> GetProjectFileTreeAtAsync(GetProjectFileTreeAtRequestDto request)
    {
        var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        _global.RootDir = projectRoot;
        AddOptionalLocalProjectIfExists(_global);

        // Path.GetFullPath collapses ".." segments, so with root /p/app a request for "../other"
        // becomes /p/other, fails the root check and falls back to the root.
        var baseDirectory = string.IsNullOrWhiteSpace(request.BaseDirectory)
            ? projectRoot
            : Path.GetFullPath(Path.Combine(projectRoot, request.BaseDirectory));
        // Prevent path traversal outside the project root
        if (!IsWithinProjectRoot(baseDirectory, projectRoot))
            baseDirectory = projectRoot;
        var node = _directoryEngine.ParseDirectory(baseDirectory, projectRoot);
        var fileTreeDto = _architectureEngine.GetDtoFromDirectory(node);
        Guid.TryParse(request.ProjectId, out var projectId);
        Guid.TryParse(request.TaskId, out var taskId);
        var baseBranchName = await ResolveTaskBaseBranchAsync(projectId, taskId);
        // Changes are looked up for the whole repository root, even when the tree starts at a
        // subfolder.
        var changedPathMap = _gitAccessor.GetChangedFileMap(projectRoot, baseBranchName);
        var fileTreeWithChangesDto = _architectureEngine.MarkChangeFiles(fileTreeDto, changedPathMap);

        return fileTreeWithChangesDto;
    }

    private const int Semantic_MaxOutputLines = 600;
    private const int Semantic_MaxCallStackNodes = 40;
    private const int Semantic_MaxCallStackDepth = 3;
    private const int Semantic_MaxInterfaceImpls = 60;
    private const int Semantic_MaxTypeDefinitions = 15;

    [RequireAuthenticated]
    public async Task<GetStructuredPlainTextFileTreeResponseDto> GetStructuredPlainTextFileTreeAt(GetProjectFileTreeAtRequestDto request)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        // Same root guard as GetProjectFileTreeAtAsync; this method does not touch _global.
        var baseDirectory = string.IsNullOrWhiteSpace(request.BaseDirectory)
            ? projectRoot
            : Path.GetFullPath(Path.Combine(projectRoot, request.BaseDirectory));
        // Prevent path traversal outside the project root
        if (!IsWithinProjectRoot(baseDirectory, projectRoot))
            baseDirectory = projectRoot;

        // A folder that does not exist returns an empty tree and a localized message naming the
        // folder as requested, not as resolved.
        if (!Directory.Exists(baseDirectory))
        {
            return new GetStructuredPlainTextFileTreeResponseDto
            {
                PlainTextTree = string.Empty,
                Message = string.Format(localizer.T(LocalStringKey.Coding_FileNotFoundVerifyPath), request.BaseDirectory ?? string.Empty)
            };
        }

        var startingNode = _directoryEngine.ParseDirectory(baseDirectory, projectRoot);

        var sb = new StringBuilder();
        // The output always opens with "/" standing for the chosen starting folder.
        sb.AppendLine("/");

        // Recursive writer: two spaces per depth level, then [D] or [F]. Example: a child folder
        // src at depth 1 gives "  [D] src", and its file a.cs gives "    [F] a.cs".
        void AppendNode(AppDbLogic.DirectoryNode node, int depth)
        {
            var indent = new string(' ', depth * 2);
            var marker = node.Type == NodeType.Directory ? "[D] " : "[F] ";
            sb.AppendLine($"{indent}{marker}{node.Name}");

            if (node.Type == NodeType.Directory)
            {
                foreach (var child in node.Children)
                {
                    AppendNode(child, depth + 1);
                }
            }
        }

        // Render children directly under root without duplicating the selected root folder name.
        foreach (var child in startingNode.Children)
        {
            AppendNode(child, 1);
        }

        // TrimEnd drops the newline left after the last AppendLine.
        return new GetStructuredPlainTextFileTreeResponseDto
        {
            PlainTextTree = sb.ToString().TrimEnd()
        };
    }

    [RequireAuthenticated]
    public async Task<FileTreeDirectoryDto> GetProjectFileTreeFocusedAsync(GetProjectFileTreeRequestDto request)
    {
        var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        _global.RootDir = basePath;
        AddOptionalLocalProjectIfExists(_global);
        // The Roslyn workspace is prepared from the solution path, which depends on the RootDir
        // set just above, so these two steps must stay in this order.
        await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());

        var node = _directoryEngine.ParseDirectory(basePath, basePath);
        // This tree is derived from an architecture model of the parsed folder and _global, not
        // from the raw folder shape.
        var architectureModel = _architectureEngine.GetArchitectureModelFromDirectory(node, _global);
        var fileTreeDto = _architectureEngine.GetProjectFileTreeFromArchitectureModel(architectureModel, basePath);
        Guid.TryParse(request.ProjectId, out var projectId);
        Guid.TryParse(request.TaskId, out var taskId);
        var baseBranchName = await ResolveTaskBaseBranchAsync(projectId, taskId);
        var changedPathMap = _gitAccessor.GetChangedFileMap(basePath, baseBranchName);
        var fileTreeWithChangesDto = _architectureEngine.MarkChangeFiles(fileTreeDto, changedPathMap);

        return fileTreeWithChangesDto;
    }

    private static bool IsWithinProjectRoot(string path, string projectRoot)
    {
        // Trimming a trailing separator lets a root given as /p/app/ compare the same as /p/app.
        var root = Path.TrimEndingDirectorySeparator(projectRoot);
        // Matching on root plus a separator stops sibling folders from passing: with root /p/app,
        // /p/app2/x fails because it does not start with /p/app/. The comparison ignores case and
        // accepts either separator character.
        return string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsGeneratedConfigFileDiff(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        // Backslashes become slashes and the check is case-blind. Example:
        // Services\App.Api\appsettings.Development.json becomes
        // services/app.api/appsettings.development.json, which matches the appsettings rule below.
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        var normalizedLower = normalized.ToLowerInvariant();
        var fileName = normalizedLower.Split('/').LastOrDefault() ?? string.Empty;

        // Only the root .env and react-app/.env match; a .env file in any other folder does not.
        if (normalizedLower == ".env"
            || normalizedLower == "react-app/.env")
        {
            return true;
        }

        // Any appsettings*.json anywhere under services/ counts as a generated config file.
        if (normalizedLower.StartsWith("services/")
            && fileName.StartsWith("appsettings")
            && fileName.EndsWith(".json"))
        {
            return true;
        }

        return false;
    }

    private async Task<string> ResolveProjectRootAsync(string? projectName, Guid? projectId)
    {
        // A project name takes priority; the id is used only when no name is given.
        if (!string.IsNullOrWhiteSpace(projectName))
        {
            return ProjectPathHelper.GetProjectRoot(projectName);
        }

        if (projectId.HasValue && projectId.Value != Guid.Empty)
        {
            var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
                "ProjectManager",
                "GetProjectFull",
                new ProjectIdDto { ProjectId = projectId.Value });

            if (!string.IsNullOrWhiteSpace(project?.Name))
            {
                return ProjectPathHelper.GetProjectRoot(project.Name);
            }
        }

        // Reached when the name is blank and the id is missing, empty, or maps to a project with
        // no name.
        throw new ArgumentException("Project name is required.", nameof(projectName));
    }

    private async Task<List<ConfigDiffDto>?> TryGetTaskConfigDiffsAsync(Guid? projectId, Guid? taskId)
    {
        // Null here means there is no task to ask, which is different from a task that has an
        // empty diff list.
        if (!projectId.HasValue || projectId.Value == Guid.Empty || !taskId.HasValue || taskId.Value == Guid.Empty)
        {
            return null;
        }

        var task = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto>(
            "TaskManager",
            "GetTask",
            new TaskRequestDto
            {
                ProjectId = projectId.Value,
                TaskId = taskId.Value
            });

        // These are the task's own draft diffs, not the Version overlay that GetAllConfigsAsync
        // applies.
        return task.ConfigDiffs;
    }

    /// <summary>
    /// The repository branch a workspace is diffed and reset against. A task has a
    /// compulsory base branch (defaulting to "main"); with no task, the default branch is used.
    /// </summary>
    private async Task<string> ResolveTaskBaseBranchAsync(Guid? projectId, Guid? taskId)
    {
        // Without both ids there is no task to ask, so "main" is returned without a cloud call.
        if (!projectId.HasValue || projectId.Value == Guid.Empty
            || !taskId.HasValue || taskId.Value == Guid.Empty)
        {
            return "main";
        }

        var task = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto>(
            "TaskManager",
            "GetTask",
            new TaskRequestDto
            {
                ProjectId = projectId.Value,
                TaskId = taskId.Value
            });

        return GetRequiredTaskBaseBranch(task);
    }

    private static string GetRequiredTaskBaseBranch(PlannedTaskDto? task)
    {
        // A task that cannot be loaded throws instead of quietly falling back to "main".
        if (task is null)
        {
            throw new InvalidOperationException(
                "The task could not be loaded, so its base branch cannot be determined.");
        }

        // A blank base branch name on a loaded task falls back to "main".
        return string.IsNullOrWhiteSpace(task.BaseBranchName) ? "main" : task.BaseBranchName!;
    }

    /// <summary>
    /// Returns the config diffs a task overlays onto its project's configuration view.
    /// A task stamped with a Version reads that VERSION's diffs (Environment diffs excluded
    /// identically) and fails visibly when the Version is absent; only an unstamped
    /// pre-flow task continues to use the draft diffs.
    /// </summary>
    internal static IReadOnlyList<ConfigDiffDto> SelectConfigDiffOverlay(
        ProjectFullDto project,
        PlannedTaskDto task)
    {
        if (task.VersionId is null)
        {
            // Draft diffs are returned without the environment filter; GetAllConfigsAsync skips
            // environment-owned entries itself.
            return task.ConfigDiffs ?? new List<ConfigDiffDto>();
        }

        // Throws both when the project has no active Version and when the active one differs from
        // the task's Version.
        if (project.ActiveVersion?.Id != task.VersionId.Value)
        {
            throw new InvalidOperationException(
                "The task's active Version could not be loaded.");
        }

        return (project.ActiveVersion.ConfigDiffs ?? new List<ConfigDiffDto>())
            .Where(diff => !DevelopmentEnvironmentBinding
                .OwnsConfig(diff.Value.Name, diff.Value.Type))
            .ToList();
    }

    [RequireAuthenticated]
    public async Task<GetDiffsResponseDto> GetCurrentDiffs(GetDiffsRequestDto request)
    {
        // The root comes from the name when one is given, otherwise from a project lookup by id.
        var basePath = await ResolveProjectRootAsync(request.ProjectName, request.ProjectId);

        var baseBranchName = await ResolveTaskBaseBranchAsync(request.ProjectId, request.TaskId);

        // File changes are diffed against the task's base branch, or "main" when there is no task.
        var diffs = _gitAccessor.GetDiff(basePath, baseBranchName);
        // Generated config files are dropped from the file list, because config changes are
        // reported separately through ConfigDiffs below.
        diffs.FileDiffs = diffs.FileDiffs
            .Where(d => !IsGeneratedConfigFileDiff(d.RelativePath))
            .ToList();

        // Null when the request has no project or task id.
        diffs.ConfigDiffs = await TryGetTaskConfigDiffsAsync(request.ProjectId, request.TaskId);

        return await Task.FromResult(diffs);
    }

}
