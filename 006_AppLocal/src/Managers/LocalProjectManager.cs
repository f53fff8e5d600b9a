/*
 * Manages local project work for one signed-in user. It adds missing Supabase keys to an
 * environment and points Supabase auth redirects at an environment's custom domain. It finds the
 * newest local desktop build output for an environment and gets the active version's git branch
 * ready for work, creating a version through the cloud service when none exists. Each public
 * method reads the project through GetProjectByIdAsync and the user id from the shared user
 * context service, then calls the Supabase engine, the cloud accessor or the source control
 * engine. Most outcomes come back as result DTOs with a success flag and a message.
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Engines.EnvironmentProvisioning;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.Environments;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Projects;
using Contracts.Dto.Versions;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace App.Local.Managers;

/// <summary>
/// Manager responsible for managing project.
/// </summary>
public partial class LocalProjectManager : IManagerService
{
    /// <summary>
    /// Every collaborator is readonly and assigned once in the constructor, so a single instance
    /// shares these references across all calls.
    /// </summary>
    private readonly LocalUserContextService _userContextService;
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly SourceControlEngine _sourceControlEngine;
    private readonly AzureEnvironmentProvisioningEngine _azureEnvironmentProvisioningEngine;
    private readonly ZensaVexCloudProvisioningEngine _zensaVexCloudProvisioningEngine;
    private readonly SupabaseEnvironmentProvisioningEngine _supabaseEnvironmentProvisioningEngine;
    private readonly AzureResourceEngine _azureResourceEngine;
    private readonly SupabaseEngine _supabaseEngine;
    private readonly LocalGitRepositoryAccessor _localGitAccessor;
    private readonly ConfigEngine _configEngine;
    private readonly AzureSdkAccessor _azureSdkAccessor;
    private readonly LocalAppConfiguration _appConfiguration;
    private readonly EnvironmentCleanupEngine _environmentCleanupEngine;
    private readonly LocalizerFactory _localizerFactory;
    private readonly NodeProcessAccessor _nodeProcessAccessor;
    private readonly EnvironmentDeletePreflightEngine _environmentDeletePreflightEngine;

    /// <summary>
    /// Shown when the Supabase secret key couldn't be obtained automatically.
    /// </summary>
    internal const string AutomaticSecretKeyFailedMessage =
        "We couldn't get the Supabase secret key automatically. Paste it below to finish setup.";

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalProjectManager"/> class.
    /// </summary>
    /// <param name="userContextService">The user context service.</param>
    /// <param name="cloudServiceAccessor">The cloud service accessor.</param>
    /// <param name="azureEnvironmentProvisioningEngine">The Azure environment provisioning engine.</param>
    /// <param name="zensaVexCloudProvisioningEngine">The ZensaVex Cloud provisioning engine.</param>
    /// <param name="supabaseEnvironmentProvisioningEngine">The Supabase environment provisioning engine.</param>
    /// <param name="azureResourceEngine">The Azure resource engine.</param>
    /// <param name="supabaseEngine">The Supabase engine.</param>
    /// <param name="sourceControlEngine">The source control engine.</param>
    /// <param name="configEngine">The config engine.</param>
    /// <param name="localGitAccessor">The local git accessor.</param>
    /// <param name="azureSdkAccessor">The azure sdk accessor.</param>
    /// <param name="appConfiguration">The app configuration.</param>
    /// <param name="environmentCleanupEngine">The environment cleanup engine.</param>
    /// <param name="localizerFactory">The localizer factory.</param>
    /// <param name="nodeProcessAccessor">The node process accessor.</param>
    /// <param name="environmentDeletePreflightEngine">The environment delete preflight engine.</param>
    public LocalProjectManager(LocalUserContextService userContextService, CloudServiceAccessor cloudServiceAccessor, AzureEnvironmentProvisioningEngine azureEnvironmentProvisioningEngine, ZensaVexCloudProvisioningEngine zensaVexCloudProvisioningEngine, SupabaseEnvironmentProvisioningEngine supabaseEnvironmentProvisioningEngine, AzureResourceEngine azureResourceEngine, SupabaseEngine supabaseEngine, SourceControlEngine sourceControlEngine, ConfigEngine configEngine, LocalGitRepositoryAccessor localGitAccessor, AzureSdkAccessor azureSdkAccessor, LocalAppConfiguration appConfiguration, EnvironmentCleanupEngine environmentCleanupEngine, LocalizerFactory localizerFactory, NodeProcessAccessor nodeProcessAccessor, EnvironmentDeletePreflightEngine environmentDeletePreflightEngine)
    {
        _userContextService = userContextService;
        _cloudServiceAccessor = cloudServiceAccessor;
        _azureEnvironmentProvisioningEngine = azureEnvironmentProvisioningEngine;
        _zensaVexCloudProvisioningEngine = zensaVexCloudProvisioningEngine;
        _supabaseEnvironmentProvisioningEngine = supabaseEnvironmentProvisioningEngine;
        _azureResourceEngine = azureResourceEngine;
        _supabaseEngine = supabaseEngine;
        _sourceControlEngine = sourceControlEngine;
        _configEngine = configEngine;
        _localGitAccessor = localGitAccessor;
        _azureSdkAccessor = azureSdkAccessor;
        _appConfiguration = appConfiguration;
        _environmentCleanupEngine = environmentCleanupEngine;
        _localizerFactory = localizerFactory;
        _nodeProcessAccessor = nodeProcessAccessor;
        _environmentDeletePreflightEngine = environmentDeletePreflightEngine;
    }

    /// <summary>
    /// Generates Supabase credentials for the selected environment without changing push, deploy, or publish state.
    /// </summary>
    /// <param name="request">The environment key generation request.</param>
    /// <returns>An environment operation result.</returns>
    [RequireAuthenticated]
    public async Task<OperationResultDto> AddMissingSupabaseKeysAsync(DeployEnvironmentLocalRequestDto request)
    {
        // Any exception from the project lookup, the user id access or the key engine is caught
        // here, logged as a warning and turned into a generic failure result rather than thrown to
        // the caller.
        try
        {
            ProjectFullDto project = await GetProjectByIdAsync(request.ProjectId);
            // UserId is unwrapped with ! and .Value, so a null user id throws
            // InvalidOperationException, which the catch below turns into a failure result.
            SupabaseEngine.EnvironmentKeysOutcome outcome = await _supabaseEngine.TryAddMissingEnvironmentKeysAsync(
                _userContextService.UserId!.Value.ToString(),
                project,
                request.EnvironmentName);

            // NotNeeded and Added are the only success outcomes. NotConnected and SupabaseFailed
            // get their own failure text, and any other outcome value falls through to the generic
            // save failure.
            return outcome switch
            {
                SupabaseEngine.EnvironmentKeysOutcome.NotNeeded =>
                    OperationResultDto.SuccessResult("No Supabase keys to add."),
                SupabaseEngine.EnvironmentKeysOutcome.Added =>
                    OperationResultDto.SuccessResult("Supabase keys added."),
                SupabaseEngine.EnvironmentKeysOutcome.NotConnected =>
                    OperationResultDto.Failure("Supabase isn't connected, so its keys weren't added."),
                SupabaseEngine.EnvironmentKeysOutcome.SupabaseFailed =>
                    OperationResultDto.Failure("Supabase didn't provide the keys for this environment."),
                _ =>
                    OperationResultDto.Failure("The Supabase keys couldn't be saved to this environment.")
            };
        }
        catch (Exception exception)
        {
            // The log keeps the exception and identifiers, but the returned message holds no
            // exception detail.
            Log.Warning(exception,
                "Supabase keys for environment {EnvironmentName} of project {ProjectId} not checked before publishing.",
                request.EnvironmentName,
                request.ProjectId);
            return OperationResultDto.Failure("The Supabase keys couldn't be checked.");
        }
    }

    /// <summary>
    /// Returns null only when the step completed with a blank error message. Otherwise it returns
    /// the step's error text, or the fallback if that text is blank. For example, a completed step
    /// with error "disk full" still yields "disk full", and an incomplete step with no error yields
    /// the fallback.
    /// </summary>
    private static string? DesktopBuildFailure(EnvironmentOperationStepDto step, string fallback)
        => step.IsCompleted && string.IsNullOrWhiteSpace(step.ErrorMessage)
            ? null
            : string.IsNullOrWhiteSpace(step.ErrorMessage) ? fallback : step.ErrorMessage;

    /// <summary>
    /// Swallows and logs any exception from disposing the checkout, so a cleanup failure cannot
    /// replace the outcome of the surrounding build.
    /// </summary>
    private static void DisposeBuildCheckout(IDisposable checkout)
    {
        try
        {
            checkout.Dispose();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not clean up temporary desktop build checkout");
        }
    }

    /// <summary>
    /// Configures Supabase authentication redirect URLs for the selected environment's current custom web domain
    /// together with the environment's ZensaVex Cloud domain.
    /// This is best-effort: failures never fail the domain update itself, and a warning message is returned instead.
    /// </summary>
    /// <param name="request">The request containing the project ID, environment name, and current custom web domain.</param>
    [RequireAuthenticated]
    public async Task<ConfigureSupabaseAuthForCustomDomainResponseDto> ConfigureSupabaseAuthForEnvironmentCustomDomainAsync(ConfigureSupabaseAuthForCustomDomainRequestDto request)
    {
        // The localizer is created before validation because every early failure message below is
        // localized.
        ILocalizer localizer = await _localizerFactory.CreateAsync();

        // The checks run in order: project id, then environment name, then custom domain. Only the
        // first missing value is reported.
        if (request.ProjectId == Guid.Empty)
        {
            return new ConfigureSupabaseAuthForCustomDomainResponseDto { Success = false, Message = localizer.T(LocalStringKey.Project_ProjectIdRequired) };
        }

        if (string.IsNullOrWhiteSpace(request.EnvironmentName))
        {
            return new ConfigureSupabaseAuthForCustomDomainResponseDto { Success = false, Message = localizer.T(LocalStringKey.Project_EnvironmentNameRequired) };
        }

        if (string.IsNullOrWhiteSpace(request.CustomDomain))
        {
            return new ConfigureSupabaseAuthForCustomDomainResponseDto { Success = false, Message = localizer.T(LocalStringKey.Environments_CustomDomain_DomainRequired) };
        }

        ProjectFullDto project;
        // A failed project lookup is returned as an unsuccessful response carrying the exception
        // message instead of propagating.
        try
        {
            project = await GetProjectByIdAsync(request.ProjectId);
        }
        catch (Exception ex)
        {
            return new ConfigureSupabaseAuthForCustomDomainResponseDto { Success = false, Message = ex.Message };
        }

        // Environment names match case-insensitively, and the first match wins if more than one
        // name differs only by case.
        ProjectEnvironmentDto? environment = project.Environments.FirstOrDefault(e => string.Equals(e.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
        if (environment == null)
        {
            return new ConfigureSupabaseAuthForCustomDomainResponseDto { Success = false, Message = string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFoundOnProject), request.EnvironmentName) };
        }

        // Without a Supabase project reference there is nothing to configure, so this is reported
        // as a failure rather than a warning.
        if (string.IsNullOrWhiteSpace(environment.SupabaseProjectRef))
        {
            return new ConfigureSupabaseAuthForCustomDomainResponseDto { Success = false, Message = localizer.T(LocalStringKey.Supabase_ProjectMissing) };
        }

        // The custom domain becomes both the site URL and the first redirect URL.
        string siteUrl = UrlUtility.EnsureHttpsUrl(request.CustomDomain);
        // The ZensaVex Cloud domain is optional. When it is absent, only the custom domain is
        // sent as a redirect URL.
        string? zensaVexUrl = string.IsNullOrWhiteSpace(environment.ZensaVexCloudDomainName)
            ? null
            : UrlUtility.EnsureHttpsUrl(environment.ZensaVexCloudDomainName);

        // The custom domain comes first. A missing ZensaVex Cloud URL is dropped, and duplicates
        // are removed ignoring case. If both domains resolve to the same URL, the list holds one
        // entry rather than two.
        List<string> redirectUrls = new[] { siteUrl, zensaVexUrl }
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Select(u => u!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A null warning means the Supabase call succeeded, and it drives both Success and Message
        // in the response.
        string? warning = null;
        try
        {
            // UserId is unwrapped with ! and .Value outside any catch for that access, so a null
            // user id throws from this method rather than becoming a warning.
            await _supabaseEngine.ConfigureAuthUrlsAsync(new UpdateSupabaseAuthArgs
            {
                UserId = _userContextService.UserId!.Value,
                ProjectRef = environment.SupabaseProjectRef!,
                SiteUrl = siteUrl,
                RedirectUrls = redirectUrls
            });
        }
        catch (Exception)
        {
            // The exception itself is discarded. Only a localized warning is returned, and it
            // marks the response unsuccessful.
            warning = localizer.T(LocalStringKey.Project_CustomDomainFailedToConfigureSupabaseAuth);
        }

        // On success Message is null. On a Supabase failure Success is false and Message holds the
        // warning.
        return new ConfigureSupabaseAuthForCustomDomainResponseDto { Success = warning == null, Message = warning };
    }

    /// <summary>
    /// Gets the local deploy output path for the latest deploy operation, if available.
    /// </summary>
    /// <param name="request">The request containing project and environment info.</param>
    [RequireAuthenticated]
    public async Task<GetEnvironmentDeployOutputResponseDto> GetEnvironmentDeployOutputAsync(GetEnvironmentDeployOutputRequestDto request)
    {
        // Get project to find the project root path via ProjectPathHelper.
        ProjectFullDto project = await GetProjectByIdAsync(request.ProjectId);

        // The React build output directory: {ProjectRoot}\react-app\release
        string projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
        // Unlike the Supabase key method, a failed project lookup above is not caught, so
        // exceptions reach the caller.
        string releaseRoot = Path.Combine(projectRoot, "react-app", "release");

        // A missing release folder means nothing has been built yet, so every path in the response
        // is left null.
        if (!Directory.Exists(releaseRoot))
        {
            return new GetEnvironmentDeployOutputResponseDto { LocalArtifactOutputPath = null };
        }

        // Prefer this environment's own subfolder when present, since it
        // corresponds to the environment the user clicked on; otherwise use
        // the release folder itself.
        string environmentFolderName = NameNormalizer.ToSafeName(request.EnvironmentName, maxLength: 40);
        // The environment name passes through the same safe-name conversion, capped at 40
        // characters, to locate its subfolder under release.
        string outputFolder = Path.Combine(releaseRoot, environmentFolderName);
        if (!Directory.Exists(outputFolder))
        {
            outputFolder = releaseRoot;
        }

        // Resolve the newest installer/archive directly inside the chosen folder.
        string? primaryArtifactPath = null;
        try
        {
            // Only Windows and macOS look for an installer. On any other OS primaryArtifactPath
            // stays null and only the folder path is returned.
            if (OperatingSystem.IsWindows())
            {
                // Only files directly in the folder are considered, and the most recently written
                // .exe wins.
                primaryArtifactPath = Directory.EnumerateFiles(outputFolder, "*.exe", SearchOption.TopDirectoryOnly)
                    .Select(p => new FileInfo(p))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault()?.FullName;
            }
            else if (OperatingSystem.IsMacOS())
            {
                // .dmg and .zip files are pooled together and the newest by write time wins,
                // whichever extension it has.
                primaryArtifactPath = Directory.EnumerateFiles(outputFolder, "*.dmg", SearchOption.TopDirectoryOnly)
                    .Concat(Directory.EnumerateFiles(outputFolder, "*.zip", SearchOption.TopDirectoryOnly))
                    .Select(p => new FileInfo(p))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault()?.FullName;
            }
        }
        catch
        {
            // Enumeration failures are non-fatal; unpacked folder path still works.
        }

        // Also determine the win-unpacked folder if it exists (electron-builder output)
        string winUnpackedFolder = Path.Combine(outputFolder, "win-unpacked");
        // This check runs on every OS. When a win-unpacked folder exists, it replaces the output
        // folder as LocalArtifactOutputPath, while the installer path found above is still
        // reported.
        if (Directory.Exists(winUnpackedFolder))
        {
            return new GetEnvironmentDeployOutputResponseDto
            {
                LocalArtifactOutputPath = winUnpackedFolder,
                LocalPrimaryArtifactPath = primaryArtifactPath,
                PrimaryArtifactFileName = primaryArtifactPath is null ? null : Path.GetFileName(primaryArtifactPath),
            };
        }

        // Without win-unpacked, the environment subfolder or the release root is returned, plus
        // the newest installer if one was found.
        return new GetEnvironmentDeployOutputResponseDto
        {
            LocalArtifactOutputPath = outputFolder,
            LocalPrimaryArtifactPath = primaryArtifactPath,
            PrimaryArtifactFileName = primaryArtifactPath is null ? null : Path.GetFileName(primaryArtifactPath),
        };
    }

    /// <summary>
    /// Initializes a project version by ensuring an active version exists and its git branch is ready.
    /// </summary>
    [RequireAuthenticated]
    public async Task<InitializeVersionResponseDto> InitializeVersionAsync(InitializeVersionRequestDto dto)
    {
        // The localizer is created first because the not-found exception below uses a localized
        // message.
        ILocalizer localizer = await _localizerFactory.CreateAsync();
        // A null project raises an exception instead of returning a failure DTO, so callers see a
        // throw in that case.
        ProjectFullDto project = await GetProjectByIdAsync(dto.ProjectId)
            ?? throw new Exception(localizer.T(LocalStringKey.Common_ProjectNotFound));

        VersionDto? version = project.ActiveVersion;
        bool createdVersion = false;

        // Only when the project has no active version is one created in the cloud. createdVersion
        // records that, so the caller can tell a new version from an existing one.
        if (version == null)
        {
            // The call is made with isUserScoped set to false and the project id as its only
            // input.
            version = await _cloudServiceAccessor.InvokeCloudMethodAsync<VersionDto>(
                "ProjectVersionManager",
                "CreateVersionAsync",
                new CreateVersionRequestDto
                {
                    ProjectId = dto.ProjectId
                },
                isUserScoped: false);
            createdVersion = true;
        }

        // Covers a cloud call that returned no version. CreatedVersion is omitted here and keeps
        // its default.
        if (version == null)
        {
            return new InitializeVersionResponseDto
            {
                Success = false,
                Message = "Unable to load or create an active version."
            };
        }

        // The git username comes from the cloud user record, fetched on every call. UserId is
        // converted with ToString, and the result is assumed non-null.
        UserDto? user = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>(
            "UserManager",
            "GetUserByIdAsync",
            new UserIdDto
            {
                UserId = _userContextService.UserId!.ToString()!
            },
            isUserScoped: false);

        // A missing user or a blank git username stops before any git work. The version is still
        // returned, including one just created.
        if (string.IsNullOrWhiteSpace(user?.GiteaUsername))
        {
            return new InitializeVersionResponseDto
            {
                Success = false,
                Message = localizer.T(LocalStringKey.Project_GiteaUsernameNotConfigured),
                Version = version,
                CreatedVersion = createdVersion
            };
        }

        // A version without a branch name cannot be opened, so the method fails while still
        // reporting the version and whether it was created.
        if (string.IsNullOrWhiteSpace(version.Branch))
        {
            return new InitializeVersionResponseDto
            {
                Success = false,
                Message = localizer.T(LocalStringKey.Project_UpdateBranchMissing),
                Version = version,
                CreatedVersion = createdVersion
            };
        }

        // The branch opens in the project's local root as the user's git username. The label
        // combines the version id with ":open", for example "version:42:open" for id 42.
        LocalGitOperationResultDto gitResult = await _sourceControlEngine.OpenVersionBranchForWorkAsync(
            ProjectPathHelper.GetProjectRoot(project.Name),
            version.Branch,
            user.GiteaUsername!,
            $"version:{version.Id}:open");

        // Success mirrors the git result. On failure the git layer's own user message is preferred
        // over the generic localized text, and the full git result is passed back.
        return new InitializeVersionResponseDto
        {
            Success = gitResult.Success,
            Message = gitResult.Success
                ? localizer.T(LocalStringKey.Project_MainBranchReady)
                : gitResult.UserMessage ?? localizer.T(LocalStringKey.Project_MainBranchUnavailable),
            Version = version,
            CreatedVersion = createdVersion,
            GitOperation = gitResult
        };
    }

    /// <summary>
    /// Ensures the current active version branch is checked out when entering a project.
    /// </summary>
    [RequireAuthenticated]
    public async Task<EnsureVersionBranchResponseDto> EnsureVersionBranchAsync(EnsureVersionBranchRequestDto dto)
    {
        // Mirrors InitializeVersionAsync, except that it never creates a version.
        ILocalizer localizer = await _localizerFactory.CreateAsync();
        ProjectFullDto project = await GetProjectByIdAsync(dto.ProjectId)
            ?? throw new Exception(localizer.T(LocalStringKey.Common_ProjectNotFound));

        // Without an active version this fails at once with a fixed, non-localized message, and no
        // cloud calls are made.
        if (project.ActiveVersion == null)
        {
            return new EnsureVersionBranchResponseDto
            {
                Success = false,
                Message = "No active version exists for this project."
            };
        }

        // The user record is fetched for its git username, as in InitializeVersionAsync.
        UserDto? user = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>(
            "UserManager",
            "GetUserByIdAsync",
            new UserIdDto
            {
                UserId = _userContextService.UserId!.ToString()!
            },
            isUserScoped: false);

        // Fails when the user record is missing or has a blank git username, returning the active
        // version unchanged.
        if (string.IsNullOrWhiteSpace(user?.GiteaUsername))
        {
            return new EnsureVersionBranchResponseDto
            {
                Success = false,
                Message = localizer.T(LocalStringKey.Project_GiteaUsernameNotConfigured),
                Version = project.ActiveVersion
            };
        }

        // An active version with no branch name cannot be checked out.
        if (string.IsNullOrWhiteSpace(project.ActiveVersion.Branch))
        {
            return new EnsureVersionBranchResponseDto
            {
                Success = false,
                Message = localizer.T(LocalStringKey.Project_UpdateBranchMissing),
                Version = project.ActiveVersion
            };
        }

        // Uses the same operation label format as InitializeVersionAsync, so both paths report the
        // open step the same way.
        LocalGitOperationResultDto gitResult = await _sourceControlEngine.OpenVersionBranchForWorkAsync(
            ProjectPathHelper.GetProjectRoot(project.Name),
            project.ActiveVersion.Branch,
            user.GiteaUsername!,
            $"version:{project.ActiveVersion.Id}:open");

        // The response has no CreatedVersion, since this path only reads the existing active
        // version.
        return new EnsureVersionBranchResponseDto
        {
            Success = gitResult.Success,
            Message = gitResult.Success
                ? localizer.T(LocalStringKey.Project_MainBranchReady)
                : gitResult.UserMessage ?? localizer.T(LocalStringKey.Project_MainBranchUnavailable),
            Version = project.ActiveVersion,
            GitOperation = gitResult
        };
    }
}
