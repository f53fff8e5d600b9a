/*
 * Creates local projects and manages their environments across a Gitea server, the local disk, a
 * cloud service and Azure. Project creation makes the remote repo and verifies the user can reach
 * it. It then clones the repo into the local project root, copies a starter kit, patches
 * package.json and the web manifest, commits, pushes and registers the project in the cloud. Most
 * environment methods start by building a localizer for messages and loading the project with
 * GetProjectByIdAsync, then pick the environment by name. Every Git password use goes through a
 * WithValidGitPassword callback, which the method awaits before going on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Credentials;
using Contracts.Dto.Environments;
using Contracts.Dto.Versions;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;

namespace App.Local.Managers
{
    /// <summary>
    /// Self-contained local project manager for AI tools and CLI tools.
    /// This handles local-only work directly: git clone, starter kit copy,
    /// template replacement, git commit/push.
    /// </summary>
    public partial class LocalProjectManager : IManagerService
    {
        #region Project Creation

        /// <summary>
        /// Local MCP / direct CLI equivalent of the Studio "create project" flow.
        /// </summary>
        [RequireAuthenticated]
        public async Task<CreateProjectResponseDto> CreateLocalProject(CreateLocalProjectRequestDto dto)
        {
            // The localizer t supplies every user-facing message in this method, so it is built
            // before any validation.
            var t = await _localizerFactory.CreateAsync();
            // Validation runs before any remote call, so a blank name creates nothing anywhere.
            if (string.IsNullOrWhiteSpace(dto.ProjectName))
            {
                return new CreateProjectResponseDto { Success = false, Message = t.T(Utilities.I18n.LocalStringKey.Common_ProjectNameRequired) };
            }

            var workspace = await GetWorkspaceByIdAsync(dto.WorkspaceId);

            // The normalized name, capped at 50 characters, is both the repo slug and the local
            // folder name. Two different project names that normalize to the same value therefore
            // hit the existing-folder check below and stop here.
            var safeProjectName = NameNormalizer.ToSafeName(dto.ProjectName, 50);
            var repoSlug = safeProjectName;
            var projectRoot = ProjectPathHelper.GetProjectRoot(repoSlug);
            if (Directory.Exists(projectRoot))
            {
                return new CreateProjectResponseDto { Success = false, Message = string.Format(t.T(Utilities.I18n.LocalStringKey.Project_LocalProjectAlreadyExists), dto.ProjectName) };
            }

            // Get Gitea credentials for the user
            var user = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>("UserManager", "GetUserByIdAsync",
                new UserIdDto { UserId = _userContextService.UserId.ToString()! });

            // This failure is reported through ErrorMessage, while the earlier early returns fill
            // Message instead.
            if (string.IsNullOrWhiteSpace(user.GiteaUsername))
            {
                return new CreateProjectResponseDto
                {
                    Success = false,
                    ErrorMessage = t.T(Utilities.I18n.LocalStringKey.Project_GiteaUsernameNotConfigured)
                };
            }

            // Create the remote Gitea repo
            var repoResult = await _sourceControlEngine.CreateRemoteRepoAsync(new CreateRepoRequestDto
            {
                Owner = workspace.GiteaOrgName,
                RepoName = repoSlug,
                UserId = _userContextService.UserId!.Value,
                Description = dto.ProjectDescription ?? string.Empty
            });

            // Nothing local has been written yet, so returning here leaves no folder behind.
            if (!repoResult.Success || repoResult.Repository is null)
            {
                return new CreateProjectResponseDto
                {
                    Success = false,
                    Message = repoResult.Message ?? t.T(Utilities.I18n.LocalStringKey.Project_RepoCreationFailedTryAgain)
                };
            }

            var giteaRepo = repoResult.Repository;
            // Trimming the trailing slash from the configured host keeps the URL to a single
            // separator. A host ending in "/" with org "acme" and repo "shop" gives
            // host/acme/shop.git.
            var remoteUrl = $"{_appConfiguration.GiteaHostUrl.TrimEnd('/')}/{workspace.GiteaOrgName}/{giteaRepo.Name}.git";

            // Validate availability with the same Gitea password used by the CLI clone/push flow.
            OperationResultDto repoAvailabilityResult;
            // The check runs with the same Git password used later for clone and push, with a
            // two-second limit on the visibility probe.
            try
            {
                repoAvailabilityResult = await _sourceControlEngine.WithValidGitPassword(user.Id, async gitPasswordForAvailabilityCheck =>
                {
                    var availability = await _sourceControlEngine.VerifyRemoteRepoVisibleToUserAsync(
                        workspace.GiteaOrgName,
                        giteaRepo.Name,
                        user.GiteaUsername!,
                        gitPasswordForAvailabilityCheck,
                        TimeSpan.FromSeconds(2));
                    // A failed probe becomes an exception inside the callback. It then lands in
                    // the catch together with any error from fetching the password and turns into
                    // a failure result.
                    if (!availability.Success)
                    {
                        throw new InvalidOperationException(availability.Message);
                    }

                    return availability;
                });
            }
            catch (Exception ex)
            {
                repoAvailabilityResult = OperationResultDto.Failure(ex.Message);
            }

            // When access cannot be verified, the freshly created remote repo is deleted. The
            // method then throws rather than returning a response, and the message records both
            // the availability error and whether cleanup worked.
            if (!repoAvailabilityResult.Success)
            {
                var cleanupResult = await _sourceControlEngine.DeleteRemoteRepoAsync(new DeleteRepoRequestDto
                {
                    WorkspaceId = workspace.WorkspaceId,
                    RepoName = giteaRepo.Name
                });

                throw new InvalidOperationException(
                    $"Project creation aborted because Git repository access verification failed after remote repository creation. WorkspaceId={workspace.WorkspaceId}; RepoOwner={workspace.GiteaOrgName}; RepoName={giteaRepo.Name}; CleanupSucceeded={cleanupResult.Success}; AvailabilityError={repoAvailabilityResult.Message}; CleanupError={cleanupResult.Message}");
            }

            // Clone the remote repo (empty — it was just initialized by Gitea)
            await _sourceControlEngine.WithValidGitPassword(_userContextService.UserId!.Value, async pw =>
            {
                // The clone target is the project root that was confirmed not to exist at the
                // start of the method.
                _localGitAccessor.CloneRepository(remoteUrl, projectRoot, user.GiteaUsername!, pw);
                return true;
            });

            // Copy the starter kit (choose desktop variant if requested)
            var starterKitSource = dto.CreateDesktopElectronProject
                ? _appConfiguration.DesktopStarterKitPath
                : _appConfiguration.StarterKitPath;

            // The starter kit goes into the cloned working tree, so it is included in the first
            // commit below.
            _sourceControlEngine.CopyStarterKitToRepo(projectRoot, starterKitSource);

            // Update package.json in react-app with project details
            try
            {
                // package.json is edited only if the chosen starter kit has one under react-app.
                // Any read, parse or write error is swallowed.
                var packageJsonPath = Path.Combine(projectRoot, "react-app", "package.json");
                if (File.Exists(packageJsonPath))
                {
                    var packageJsonContent = await File.ReadAllTextAsync(packageJsonPath);
                    // A root that is not a JSON object, such as an array, casts to null, and the
                    // file is left untouched.
                    var packageJson = JsonNode.Parse(packageJsonContent) as JsonObject;
                    if (packageJson != null)
                    {
                        // productName is written only for desktop projects, while name and
                        // description are set in every case.
                        packageJson["name"] = safeProjectName;
                        if (dto.CreateDesktopElectronProject)
                        {
                            packageJson["productName"] = safeProjectName;
                        }
                        packageJson["description"] = dto.ProjectDescription ?? string.Empty;
                        // Reusing an existing author object keeps any other keys it had. If author
                        // was a plain string, the cast yields null and it is replaced by a new
                        // object.
                        var author = packageJson["author"] as JsonObject ?? new JsonObject();
                        author["name"] = user.Name ?? string.Empty;
                        author["email"] = user.Email ?? string.Empty;
                        author["url"] = "https://www.zensavex.example";
                        packageJson["author"] = author;
                        await File.WriteAllTextAsync(packageJsonPath,
                            packageJson.ToJsonString(new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));
                    }
                }
            }
            catch { /* Best-effort — don't block project creation on package.json edits */ }

            // Update site.webmanifest in react-app/public with project details
            try
            {
                // The manifest is patched the same best-effort way: only when the file exists and
                // parses to a JSON object.
                var manifestPath = Path.Combine(projectRoot, "react-app", "public", "site.webmanifest");
                if (File.Exists(manifestPath))
                {
                    var manifestContent = await File.ReadAllTextAsync(manifestPath);
                    var manifestJson = JsonNode.Parse(manifestContent) as JsonObject;
                    if (manifestJson != null)
                    {
                        manifestJson["name"] = safeProjectName;
                        manifestJson["short_name"] = safeProjectName;
                        // The description is copied as given here, without the empty-string
                        // fallback used for package.json.
                        manifestJson["description"] = dto.ProjectDescription;
                        await File.WriteAllTextAsync(manifestPath,
                            manifestJson.ToJsonString(new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));
                    }
                }
            }
            catch { /* Best-effort — don't block project creation on manifest edits */ }

            // Commit and push the starter kit
            try
            {
                // Staging happens after both JSON edits, so the commit holds the patched files.
                // The commit uses a fixed author identity rather than the user's.
                _localGitAccessor.StageAll(projectRoot);
                _localGitAccessor.Commit(projectRoot, "Initial StarterKit commit", "ZensaVex Studio", "studio@zensavex.example");

                // The push targets the main branch using the user's Gitea username and a freshly
                // validated password.
                await _sourceControlEngine.WithValidGitPassword(user.Id, (giteaPassword) =>
                {
                    _localGitAccessor.Push(projectRoot, "main", user.GiteaUsername!, giteaPassword);
                    return Task.FromResult(true);
                });
            }
            catch (Exception ex)
            {
                // A commit or push failure returns a response here instead of throwing, and the
                // remote repo is not deleted on this path.
                return new CreateProjectResponseDto
                {
                    Success = false,
                    ErrorMessage = string.Format(t.T(Utilities.I18n.LocalStringKey.Project_PushInitialCommitFailed), ex.Message)
                };
            }

            // Register the project in the cloud DB
            var createProjectResponse = await _cloudServiceAccessor.InvokeCloudMethodAsync<CreateProjectResponseDto>("ProjectManager", "CreateNewProject",
                new CreateProjectRequestDto
                {
                    WorkspaceId = dto.WorkspaceId,
                    Name = repoSlug,
                    UserFriendlyName = dto.ProjectName,
                    Description = dto.ProjectDescription ?? string.Empty,
                    RepoName = giteaRepo.Name,
                    GiteaRepoOwner = workspace.GiteaOrgName,
                    IsDesktopElectronProject = dto.CreateDesktopElectronProject,
                    UseVersionFlow = dto.UseVersionFlow
                });

            // A null response, a reported failure or a missing project all count as failure. The
            // message prefers Message, then ErrorMessage, then a localized default.
            if (createProjectResponse == null || !createProjectResponse.Success || createProjectResponse.Project == null)
            {
                return new CreateProjectResponseDto
                {
                    Success = false,
                    Message = createProjectResponse?.Message ?? createProjectResponse?.ErrorMessage ?? t.T(Utilities.I18n.LocalStringKey.Project_FailedToCreateProject)
                };
            }

            // Only the Project is taken from the cloud response; its message is not passed on.
            return new CreateProjectResponseDto
            {
                Success = true,
                Project = createProjectResponse.Project
            };
        }

        #endregion

        #region Environment Creation Flow

        /// <summary>
        /// Controller-equivalent endpoint:
        /// GET /project/{projectId}/environment/{environmentName}/full-config
        /// Composes project-level and environment-level fields for local screens.
        /// </summary>
        [RequireAuthenticated]
        public async Task<FullEnvironmentInfoDto> GetFullEnvironmentConfigAsync(GetEnvironmentConfigRequestDto dto)
        {
            // A missing project or environment throws rather than returning a failed DTO.
            var t = await _localizerFactory.CreateAsync();
            var project = await GetProjectByIdAsync(dto.ProjectId)
                ?? throw new Exception(t.T(Utilities.I18n.LocalStringKey.Common_ProjectNotFound));

            // The environment name is matched with ==, so the match is case-sensitive, unlike the
            // setup and delete-preflight lookups below.
            var environment = project.Environments.FirstOrDefault(e => e.Name == dto.EnvironmentName)
                ?? throw new Exception(string.Format(t.T(Utilities.I18n.LocalStringKey.Project_EnvironmentNotFound), dto.EnvironmentName));

            // Project and environment fields are flattened into one DTO for local screens.
            return new FullEnvironmentInfoDto
            {
                ProjectName = project.Name,
                EnvironmentName = environment.Name,
                CommitSha = environment.CommitSha,
                SupabaseProjectName = environment.SupabaseProjectName,
                SupabaseProjectRef = environment.SupabaseProjectRef,
                SupabasePort = environment.SupabasePort,
                SupabaseHost = environment.SupabaseHost,
                AzureAppServicePlanName = environment.AzureAppServicePlanName,
                AzureAppServicePlanId = environment.AzureAppServicePlanId,
                AzureAppServicePlanSku = environment.AzureAppServicePlanSku,
                AzureAppServiceName = environment.AzureAppServiceName,
                AzureAppServiceUrl = environment.AzureAppServiceUrl,
                AzureStaticWebAppName = environment.AzureStaticWebAppName,
                AzureStaticWebAppUrl = environment.AzureStaticWebAppUrl,
                AzureStaticWebAppSku = environment.AzureStaticWebAppSku,
                IssueMessage = environment.IssueMessage,
                ConfigValues = environment.ConfigValues?
                    .Select(c => new ConfigValueDto(c.Name, c.Type, c.IsSecret ? null : c.Value, c.IsSecret, c.SecretId, c.Description))
                    .ToList() ?? new List<ConfigValueDto>()
            };
        }

        /// <summary>
        /// Updates exactly one environment resource plan/SKU in Azure:
        /// App Service Plan for app/server, Static Web App for static.
        /// </summary>
        [RequireAuthenticated]
        public async Task<EnvironmentOperationProgressDto> UpdateEnvironmentResourceSkuAsync(UpdateEnvironmentResourceSkuRequestDto dto)
        {
            // The update is reported as a single step, so every result says step 0 of 1 at 100
            // percent, whether it succeeded or not.
            const int stepIndex = 0;
            const int stepCount = 1;
            const int stepProgress = 100;

            // Builds each return value of this method, so the step fields stay the same on every
            // path.
            EnvironmentOperationProgressDto OperationResult(bool success, string message, bool requiresRelogin = false)
            {
                return new EnvironmentOperationProgressDto
                {
                    Success = success,
                    Message = message,
                    RequiresRelogin = requiresRelogin,
                    StepCount = stepCount,
                    StepIndex = stepIndex,
                    Progress = stepProgress
                };
            }

            var t = await _localizerFactory.CreateAsync();
            var project = await GetProjectByIdAsync(dto.ProjectId)
                ?? throw new Exception(t.T(Utilities.I18n.LocalStringKey.Common_ProjectNotFound));
            var env = project.Environments.FirstOrDefault(e => e.Name == dto.EnvironmentName)
                ?? throw new Exception(string.Format(t.T(Utilities.I18n.LocalStringKey.Project_EnvironmentNotFound), dto.EnvironmentName));

            // The cloud-app resource key skips Azure entirely and asks the cloud service to resize
            // to a tier. The SKU is trimmed and parsed case-insensitively into the tier enum. A
            // blank or unknown value throws before any call.
            if (dto.ResourceKey == "zensavexCloudApp")
            {
                if (string.IsNullOrWhiteSpace(dto.Sku)
                    || !Enum.TryParse<ZensaVexCloudTier>(dto.Sku.Trim(), ignoreCase: true, out var targetTier))
                {
                    throw new Exception("Invalid ZensaVex Cloud tier.");
                }

                var resizeResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ZensaVexCloudManager",
                    "ResizeZensaVexCloudEnvironmentAsync",
                    new ResizeZensaVexCloudEnvironmentRequestDto
                    {
                        ProjectId = dto.ProjectId,
                        EnvironmentName = dto.EnvironmentName,
                        TargetTier = targetTier
                    },
                    suppressSessionRebindCallback: true);
                // A null reply from the cloud call becomes a plain failure result.
                if (resizeResult == null)
                {
                    return OperationResult(false, "Resize failed.");
                }

                return OperationResult(resizeResult.Success, resizeResult.Message);
            }

            // Only "static" and "appserver" reach Azure; any other key throws before provisioning
            // info is fetched. The current SKU read here is the starting point that AzureSkuPolicy
            // must accept a move from.
            var oldSku = dto.ResourceKey switch
            {
                "static" => env.AzureStaticWebAppSku,
                "appserver" => env.AzureAppServicePlanSku,
                _ => throw new Exception(t.T(Utilities.I18n.LocalStringKey.Project_UnknownResourceKey))
            };
            if (!AzureSkuPolicy.CanTransition(dto.ResourceKey, oldSku, dto.Sku))
            {
                throw new Exception(string.Format(t.T(Utilities.I18n.LocalStringKey.Project_UnsupportedSkuTransition), dto.ResourceKey, oldSku, dto.Sku));
            }

            // Provisioning info supplies the Azure tenant and subscription that every call below
            // needs.
            var provInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>("ProjectManager", "GetProjectProvisioningInfoAsync",
                new ProjectIdDto { ProjectId = project.Id });
            if (provInfo == null)
            {
                throw new Exception(t.T(Utilities.I18n.LocalStringKey.Common_ProjectProvisioningInfoNotFound));
            }

            var userId = _userContextService.UserId;
            if (userId == null)
            {
                return OperationResult(false, t.T(Utilities.I18n.LocalStringKey.User_MissingUserContext));
            }

            // Token acquisition races a 20-second delay. On timeout the token task is not awaited,
            // and the method returns a failure that asks the user to log in again.
            var azureTokenTask = _azureSdkAccessor.GenerateAccessTokenForTenant(userId.Value, provInfo.AzureTenantId);
            var azureTokenTimeout = Task.Delay(TimeSpan.FromSeconds(20)); // 20 seconds
            var azureTokenCompleted = await Task.WhenAny(azureTokenTask, azureTokenTimeout);

            string accessToken = string.Empty;
            var tokenErrorMessage = string.Empty;
            if (azureTokenCompleted == azureTokenTimeout)
            {
                tokenErrorMessage = t.T(Utilities.I18n.LocalStringKey.Project_AzureAuthTimedOut);
            }
            else
            {
                (accessToken, tokenErrorMessage) = await azureTokenTask;
            }

            // A timeout and a token error both set RequiresRelogin to true.
            if (!string.IsNullOrWhiteSpace(tokenErrorMessage))
            {
                return OperationResult(false, tokenErrorMessage, true);
            }

            // Ensure the user has CRUD permissions on the target subscription before making any changes
            var (hasCrudPermissions, permissionErrorMessage) = await _azureSdkAccessor.CheckSubscriptionCrudPermissions(
                provInfo.AzureSubscriptionId, accessToken);
            // The permission check counts as failed whenever an error message is non-blank.
            if (!string.IsNullOrWhiteSpace(permissionErrorMessage))
            {
                return OperationResult(false, string.Format(t.T(Utilities.I18n.LocalStringKey.Project_AzureInsufficientPermissionsForSubscription), provInfo.AzureSubscriptionId, permissionErrorMessage));
            }

            // "static" changes the Static Web App SKU, and "appserver" changes the App Service
            // Plan.
            if (dto.ResourceKey == "static")
            {
                await _azureSdkAccessor.UpdateStaticWebAppSkuAsync(provInfo.AzureSubscriptionId, project.AzureResourceGroupName,
                    env.AzureStaticWebAppName, dto.Sku!, provInfo.AzureTenantId);

                // The SKU is read back from Azure and stored. If Azure reports a blank SKU, the
                // requested one is stored instead.
                var updatedInfo = await _azureSdkAccessor.GetStaticWebAppInfoAsync(provInfo.AzureSubscriptionId, project.AzureResourceGroupName,
                    env.AzureStaticWebAppName, provInfo.AzureTenantId);
                env.AzureStaticWebAppSku = string.IsNullOrWhiteSpace(updatedInfo.Sku) ? dto.Sku : updatedInfo.Sku;
            }
            else
            {
                await _azureSdkAccessor.UpdateAppServicePlanSkuAsync(provInfo.AzureSubscriptionId, project.AzureResourceGroupName,
                    env.AzureAppServicePlanName, dto.Sku!, provInfo.AzureTenantId);

                // The App Service is looked up by its app name, not the plan name, and its
                // reported plan SKU is read.
                var updatedInfo = await _azureSdkAccessor.GetAppServiceInfoAsync(provInfo.AzureSubscriptionId, project.AzureResourceGroupName,
                    env.AzureAppServiceName, subscriptionAccessToken: null, provInfo.AzureTenantId);
                env.AzureAppServicePlanSku = string.IsNullOrWhiteSpace(updatedInfo.AppServicePlanSku) ? dto.Sku : updatedInfo.AppServicePlanSku;
            }

            // The changed SKU on env is saved to the cloud through ProjectUpdateScope, scoped to
            // this environment's name.
            await ProjectUpdateScope.ForEnvironmentAsync<OperationResultDto>(project, env.Name, updatedProject =>
                _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", updatedProject, false, false));
            return OperationResult(true, t.T(Utilities.I18n.LocalStringKey.Project_TierUpdatedInAzure));
        }

        /// <summary>
        /// True only for a Development-role environment. If the project names its development
        /// environment, the names are compared ignoring case. If it names none, the result is true
        /// only when exactly one Development environment exists; with two and no name, both give
        /// false.
        /// </summary>
        private static bool IsMainDevelopment(ProjectFullDto project, ProjectEnvironmentDto environment) =>
            environment.Role == EnvironmentRole.Development &&
            (!string.IsNullOrWhiteSpace(project.DevelopmentEnvironmentName)
                ? string.Equals(project.DevelopmentEnvironmentName, environment.Name, StringComparison.OrdinalIgnoreCase)
                : project.Environments.Count(e => e.Role == EnvironmentRole.Development) == 1);

        [RequireAuthenticated, SkipInvocationLogging]
        public async Task<OperationResultDto> CompleteDevelopmentEnvironmentSetupAsync(CompleteDevelopmentEnvironmentSetupRequestDto request)
        {
            var project = await GetProjectByIdAsync(request.ProjectId);
            var environment = project.Environments.FirstOrDefault(e =>
                e.Role == EnvironmentRole.Development &&
                string.Equals(e.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
            // Setup goes ahead only if version flow is explicitly true (null counts as off). A
            // Development environment must match the name, ignoring case, and be in
            // ReadyForConfiguration.
            if (project.UseVersionFlow != true || environment is null ||
                environment.LifecycleState != EnvironmentLifecycleState.ReadyForConfiguration)
            {
                return OperationResultDto.Failure("Finish creating the Test environment before connecting its key.");
            }

            // With no secret key supplied, one is fetched or created for the current user's
            // Supabase project. If that still gives nothing, the fixed failure message is
            // returned.
            if (string.IsNullOrWhiteSpace(request.SupabaseSecretKey))
            {
                request.SupabaseSecretKey = await _supabaseEngine.TryEnsureSupabaseSecretKeyAsync(
                    _userContextService.UserId!.Value.ToString(),
                    environment.SupabaseProjectRef);

                if (string.IsNullOrWhiteSpace(request.SupabaseSecretKey))
                {
                    return OperationResultDto.Failure(AutomaticSecretKeyFailedMessage);
                }
            }

            // A publishable key is fetched only when the stored SupabasePublishableKey of type
            // SupabaseKey is missing, blank or the placeholder "default". Otherwise the request
            // keeps whatever value the caller sent.
            var existingPublishable = environment.ConfigValues.FirstOrDefault(c =>
                c.Name == "SupabasePublishableKey" && c.Type == ConfigType.SupabaseKey)?.Value;
            if (string.IsNullOrWhiteSpace(existingPublishable) || existingPublishable == "default")
            {
                var keys = await _supabaseEngine.GetSupabaseKeysAsync(
                    _userContextService.UserId!.Value.ToString(),
                    environment.SupabaseProjectRef,
                    ensurePublishableKey: true);
                request.SupabasePublishableKey = keys.PublishableKey;
            }

            // The request carries the secret key, and logging is skipped both on this method and
            // on this cloud call. Any exception becomes a generic failure result.
            try
            {
                return await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ProjectVersionManager", "CompleteDevelopmentEnvironmentSetupAsync", request,
                    suppressSessionRebindCallback: false, suppressInvocationLogging: true);
            }
            catch { return OperationResultDto.Failure("Unable to save Test setup. Please try again."); }
        }

        [RequireAuthenticated, SkipInvocationLogging]
        public async IAsyncEnumerable<EnvironmentOperationProgressDto> CreateEnvironmentAsync(
            CreateEnvironmentRequestDto request)
        {
            // Each progress item from CreateEnvironmentCoreAsync is passed on unchanged, with null
            // as its second argument and a callback that does nothing.
            await foreach (var progress in CreateEnvironmentCoreAsync(request, null, () => { }))
                yield return progress;
        }

        /// <summary>
        /// Finds an existing name that is a different name but maps to the same Azure name. The
        /// same name after trimming, ignoring case, is not a clash. A null list gives null, and a
        /// null name is treated as empty.
        /// </summary>
        public static string? FindAzureNameClash(IEnumerable<string>? existingNames, string name)
        {
            var trimmed = (name ?? string.Empty).Trim();
            var azureName = NameNormalizer.ToAzureEnvironmentName(trimmed);
            // Null entries are skipped. The first clashing existing name is returned exactly as
            // stored, for use in a message.
            return existingNames?.FirstOrDefault(existing =>
                existing is not null
                && !string.Equals(existing.Trim(), trimmed, StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    NameNormalizer.ToAzureEnvironmentName(existing),
                    azureName,
                    StringComparison.OrdinalIgnoreCase));
        }

        [RequireAuthenticated]
        public async Task<DeleteEnvironmentPreflightResultDto> PreflightDeleteEnvironmentAsync(
            DeleteEnvironmentRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            // An empty project id or blank environment name gets the project-not-found message,
            // without any remote call.
            if (request.ProjectId == Guid.Empty || string.IsNullOrWhiteSpace(request.EnvironmentName))
            {
                return new DeleteEnvironmentPreflightResultDto
                {
                    CanDelete = false,
                    Message = t.T(Utilities.I18n.LocalStringKey.Common_ProjectNotFound)
                };
            }

            // Provisioning info is loaded before the project, so a project with no provisioning
            // info fails here.
            var provInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
                "ProjectManager",
                "GetProjectProvisioningInfoAsync",
                new ProjectIdDto { ProjectId = request.ProjectId });
            if (provInfo == null)
            {
                return new DeleteEnvironmentPreflightResultDto
                {
                    CanDelete = false,
                    Message = t.T(Utilities.I18n.LocalStringKey.Common_ProjectProvisioningInfoNotFound)
                };
            }

            var project = await GetProjectByIdAsync(request.ProjectId);
            // The environment is matched ignoring case. A miss names both the environment and the
            // project in the message.
            var environment = project.Environments.FirstOrDefault(e =>
                string.Equals(e.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
            if (environment is null)
            {
                return new DeleteEnvironmentPreflightResultDto
                {
                    CanDelete = false,
                    Message = string.Format(t.T(Utilities.I18n.LocalStringKey.Project_EnvironmentNotFoundInProjectNamed), request.EnvironmentName, project.Name)
                };
            }

            // The delete checks themselves run in the preflight engine, for the current user, with
            // no cancellation.
            return await _environmentDeletePreflightEngine.RunAsync(
                _userContextService.UserId!.Value,
                provInfo,
                project,
                environment,
                CancellationToken.None);
        }
        #endregion
    }
}
