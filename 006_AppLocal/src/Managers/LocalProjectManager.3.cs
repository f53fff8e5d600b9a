using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Contracts.Domain.Exceptions;
using Contracts.Domain.Logic;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.ZensaVexCloud;
using Contracts.Dto.Environments;
using Serilog;
using Contracts.Dto.Supabase;

namespace App.Local.Managers;

public partial class LocalProjectManager : IManagerService
{
    /// <summary>
    /// Deletion order matters: ZensaVex Cloud machines are stopped first, then each environment's
    /// cloud resources are cleaned, then the remaining environment rows are persisted, then the
    /// shared resource group, the local repository and finally the central project record are
    /// removed.
    /// </summary>
    [RequireAuthenticated]
    public async Task<DeleteProjectResultDto> DeleteProjectAsync(DeleteProjectRequestDto dto)
    {
        ILocalizer t = await _localizerFactory.CreateAsync();
        DeleteProjectResultDto result = new DeleteProjectResultDto();

        // 1. Fetch current project information
        ProjectFullDto project = await GetProjectByIdAsync(dto.ProjectId);
        if (project == null)
        {
            result.Success = true;
            result.Message = t.T(LocalStringKey.Project_ProjectAlreadyDeleted);
            result.GiteaRepoDeleted = true;
            result.LocalFilesDeleted = true;
            return result;
        }

        // 2. Fetch provisioning info
        ProjectProvisioningInfoDto provInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>("ProjectManager", "GetProjectProvisioningInfoAsync", new ProjectIdDto { ProjectId = project.Id }, requiresAuthentication: false, requiresEncryption: false);
        if (provInfo == null)
        {
            Log.Error("[DeleteProjectException] Project provisioning info not found for projectId={ProjectId}", project.Id);
            throw new DeleteProjectException(t.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound));
        }

        // An environment counts as hosted on ZensaVex Cloud if it has a machine id, a firewall id
        // or a non-zero SSH key id. Any one of these is enough to require a destroy call.
        List<ProjectEnvironmentDto> envsWithZensaVexCloud = (project.Environments ?? new List<ProjectEnvironmentDto>())
            .Where(e => !string.IsNullOrWhiteSpace(e.ZensaVexCloudMachineId)
                        || !string.IsNullOrWhiteSpace(e.ZensaVexCloudFirewallId)
                        || e.ZensaVexCloudSshKeyId != 0)
            .ToList();

        // If any hosted environment fails to stop, deletion ends here. In that case nothing else
        // has been cleaned and the central record is kept, so the user can retry.
        if (envsWithZensaVexCloud.Count > 0)
        {
            List<string> notStopped = new List<string>();
            foreach (ProjectEnvironmentDto env in envsWithZensaVexCloud)
            {
                // This stays null when the call throws, so a thrown error and a reply with Success
                // false both land in notStopped.
                OperationResultDto stopped = null;
                try
                {
                    stopped = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                        "ZensaVexCloudManager", "DestroyZensaVexCloudEnvironmentAsync",
                        new DestroyZensaVexCloudEnvironmentRequestDto
                        {
                            ProjectId = project.Id,
                            EnvironmentName = env.Name,
                        },
                        requiresAuthentication: false, requiresEncryption: false);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[DeleteProjectException] Could not stop ZensaVex Cloud environment {EnvironmentName} for projectId={ProjectId}", env.Name, project.Id);
                }

                if (stopped?.Success != true)
                {
                    Log.Error("[DeleteProjectException] ZensaVex Cloud environment {EnvironmentName} for projectId={ProjectId} was not stopped: {Message}", env.Name, project.Id, stopped?.Message);
                    notStopped.Add(env.Name);
                }
            }

            if (notStopped.Count > 0)
            {
                result.Success = false;
                // The localized message is a format string whose first placeholder takes the
                // comma-separated names of the environments that were not stopped.
                result.Message = string.Format(t.T(LocalStringKey.Project_ZensaVexCloudEnvironmentsNotStopped), string.Join(", ", notStopped));
                return result;
            }

            // Re-read the project aggregate so the environment rows reflect the destroyed
            // ZensaVex Cloud resources before the cleanup loop below persists those emptied values.
            project = await GetProjectByIdAsync(dto.ProjectId) ?? project;
        }

        // This snapshot is taken after the possible re-read. The cleanup loop and the secret
        // removal below both work on the refreshed environments.
        List<ProjectEnvironmentDto> envs = project.Environments ?? new List<ProjectEnvironmentDto>();

        // Snapshot to avoid modifying the collection we're iterating
        List<ProjectEnvironmentDto> envList = [.. envs];

        // Collect env names whose secrets should be removed (after cleanup succeeds)
        List<string> removeSecrets = new List<string>();

        foreach (ProjectEnvironmentDto env in envList)
        {
            // Cleanup cloud resources and clear env fields
            await foreach (var progress in _environmentCleanupEngine.CleanupCloudResourcesForEnvironmentAsync(project, provInfo, env, _userContextService.UserId!.Value))
            {
                // Optionally handle progress events (e.g., notify UI)
            }

            // Re-evaluate whether cloud resources were fully removed
            // The ProjectEnvironmentDto passed by reference may already be updated by the engine
            if (string.IsNullOrWhiteSpace(env.SupabaseProjectRef) && string.IsNullOrWhiteSpace(env.AzureAppServicePlanName) && string.IsNullOrWhiteSpace(env.AzureAppServiceName) && string.IsNullOrWhiteSpace(env.AzureStaticWebAppName))
            {
                // Only environments with no Supabase ref and no Azure plan, app service or static
                // web app left lose their local secrets and their row. Partly cleaned environments
                // keep both, so their remaining resources can still be reached later.
                removeSecrets.Add(env.Name);
            }
        }

        // Remove local Vault secrets for environments that are fully cleaned up
        foreach (string envName in removeSecrets)
        {
            // Secrets are removed only after the cleanup loop has finished for every environment.
            SecureLocalStorage.RemoveProjectEnvironmentSecret(_userContextService.UserId!.Value.ToString(), project.Id, envName);

            // Also remove the environment from the project object so UpdateProjectInfo doesn't re-insert the ProjectEnvironment entity
            ProjectEnvironmentDto found = project.Environments.FirstOrDefault(e => e.Name == envName);
            if (found != null)
            {
                // This removes from the live project list. envList is a separate copy, so the
                // earlier loop was unaffected.
                project.Environments.Remove(found);
            }
        }

        // --- Persist any environment field changes (e.g., cleared Supabase refs) BEFORE deleting the project
        await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", project, false, false);

        // --- If the shared provisioning resource group is now empty in every environment, remove the RG itself.
        await _environmentCleanupEngine.CleanupAzureResourceGroupIfUnusedAsync(project, provInfo);

        // --- 3. Delete local user files (best effort) ---
        try
        {
            // The local path comes from the project name, not the id. A renamed project therefore
            // resolves to whatever folder its current name maps to.
            string localRepoPath = ProjectPathHelper.GetProjectRoot(project.Name);
            if (Directory.Exists(localRepoPath))
            {
                try
                {
                    RepositoryCleanupEngine.DeleteRepository(localRepoPath);
                    result.LocalFilesDeleted = true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[DeleteProjectException] Error deleting local repo path {LocalRepoPath}", localRepoPath);
                    result.LocalFilesDeleted = false;
                    result.LocalFilesError = ex.Message;
                }
            }
            else
            {
                // A missing folder counts as deleted, so a repeated delete after the local files
                // are gone still reports success for this part.
                result.LocalFilesDeleted = true; // Nothing to delete
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[DeleteProjectException] Error during path troubleshooting/deletion found for {LocalRepoPath}", project.Name);
            result.LocalFilesDeleted = true;
        }

        // --- Compute Environment Statuses for UI Reporting ---
        if (project.Environments != null)
        {
            // Fully cleaned environments were removed from project.Environments above. These
            // statuses therefore list only the environments that kept some resource, plus any
            // cleaned ones still listed.
            result.EnvironmentStatuses = project.Environments.Select(e => new DeleteEnvironmentStatusDto
            {
                EnvironmentName = e.Name,
                AzureDeleted = string.IsNullOrWhiteSpace(e.AzureAppServicePlanName) && string.IsNullOrWhiteSpace(e.AzureAppServiceName) && string.IsNullOrWhiteSpace(e.AzureStaticWebAppName),
                SupabaseDeleted = string.IsNullOrWhiteSpace(e.SupabaseProjectRef)
            }).ToList();
        }

        // --- 4. Delete Gitea repo and DB records ---
        try
        {
            DeleteProjectResultDto cloudResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<DeleteProjectResultDto>("ProjectManager", "DeleteProject",
                new DeleteProjectRequestDto { ProjectId = dto.ProjectId }, requiresAuthentication: false, requiresEncryption: false);

            // A null reply from the central service is treated as the repository being deleted.
            result.GiteaRepoDeleted = cloudResult?.GiteaRepoDeleted ?? true;
            result.GiteaRepoError = cloudResult?.GiteaRepoError;

            // Overall success needs every part: the repository, the local files, and Azure plus
            // Supabase cleared for each environment that is still listed.
            result.Success = result.GiteaRepoDeleted && result.LocalFilesDeleted && result.EnvironmentStatuses.All(e => e.AzureDeleted && e.SupabaseDeleted);
            result.Message = cloudResult?.Message ?? t.T(LocalStringKey.Project_ProjectDeleted);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[DeleteProjectException] Error in cloud-side deletion for projectId={ProjectId}", dto.ProjectId);
            // When the central call throws, success depends only on the local files and the
            // environment cleanup, while GiteaRepoDeleted is reported as false.
            result.Success = result.LocalFilesDeleted && result.EnvironmentStatuses.All(e => e.AzureDeleted && e.SupabaseDeleted);
            result.GiteaRepoDeleted = false;
            result.GiteaRepoError = ex.Message;
            result.Message = t.T(LocalStringKey.Project_CloudDeletionEncounteredError);
        }

        return result;
    }
    /// <summary>
    /// Returns the segment after the first "subscriptions" segment, compared case-insensitively.
    /// For example, "/subscriptions/abc/resourceGroups/rg" gives "abc". It returns null for empty
    /// input, or when "subscriptions" is missing or is the last segment.
    /// </summary>
    private static string ExtractSubscriptionId(string resourceId)
    {
        // e.g., /subscriptions/<sub-id>/resourceGroups/... or /subscriptions/<sub-id>
        if (string.IsNullOrWhiteSpace(resourceId)) return null;
        string[] segments = resourceId.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < segments.Length - 1; i++)
        {
            if (string.Equals(segments[i], "subscriptions", StringComparison.OrdinalIgnoreCase))
            {
                return segments[i + 1];
            }
        }
        return null;
    }
    private async Task<WorkspaceDto> GetWorkspaceByIdAsync(Guid workspaceId)
    {
        ILocalizer t = await _localizerFactory.CreateAsync();
        WorkspaceDto workspace = await _cloudServiceAccessor.InvokeCloudMethodAsync<WorkspaceDto>("WorkspaceManager", "GetWorkspaceByIdAsync", new WorkspaceIdDto { WorkspaceId = workspaceId }, requiresAuthentication: false, requiresEncryption: false);
        if (workspace == null)
            throw new Exception(t.T(LocalStringKey.Common_WorkspaceNotFound));
        return workspace;
    }
    /// <summary>
    /// This never returns null; a missing project throws an exception whose message is localized.
    /// </summary>
    private async Task<ProjectFullDto> GetProjectByIdAsync(Guid projectId)
    {
        ILocalizer t = await _localizerFactory.CreateAsync();
        ProjectFullDto project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>("ProjectManager", "GetProjectFull", new ProjectIdDto { ProjectId = projectId }, requiresAuthentication: false, requiresEncryption: false);
        if (project == null)
            throw new Exception(t.T(LocalStringKey.Common_ProjectNotFound));
        return project;
    }
}
