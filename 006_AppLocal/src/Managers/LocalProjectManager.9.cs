/*
 * Prepares project data for the local app in two ways: it builds a project overview by merging the
 * locally stored project record with results from several cloud manager calls, and it readies the
 * project's local repository to run the latest main branch. The overview method throws when the
 * project or its provisioning info is missing. The preparation method reports every outcome
 * through its response DTO. On failure, that DTO is enriched with the current branch and any task
 * linked to that branch.
 */
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Core.Interfaces;
using Contracts.Domain.CoreContext.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Domain.ProjectManager.Interfaces;
using Contracts.Domain.TaskManager;
using Contracts.Dto;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Tasks;
using Contracts.Dto.Projects;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using Ignore;
using Microsoft.AspNetCore.Mvc;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Domain = Contracts.Domain;

namespace App.Local.Managers
{
  public partial class LocalProjectManager : IManagerService
  {
    public async Task<ProjectOverviewDto> GetProjectOverviewByIdAsync(ProjectIdDto dto)
    {
      var localizer = await _localizerFactory.CreateAsync();

      var project = await GetProjectByIdAsync(dto.ProjectId);
      if (project == null)
      {
        throw new Exception(localizer.T(LocalStringKey.Common_ProjectNotFound));
      }

      // Provisioning info is the only source of WorkspaceId, so a null result stops the method
      // before the output DTO is built.
      var provInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
          "ProjectManager", "GetProjectProvisioningInfoAsync", new ProjectIdDto { ProjectId = dto.ProjectId });

      if (provInfo == null)
      {
        throw new Exception(localizer.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound));
      }

      var userInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserInfoDto>(
          "UserManager", "GetUserInfoAsync", new GetUserInfoRequestDto());

      var sysCtxDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<Contracts.Dto.CoreContext.SystemContextDto>(
          "SystemContextManager", "GetSystemContext", new GetSystemContextRequestDto { ProjectId = project.Id });

      // A null system context, or one without workflows, yields an empty overview and a workflow
      // count of zero.
      var overview = sysCtxDto?.Overview ?? string.Empty;
      var workflowCount = sysCtxDto?.Workflows?.Count ?? 0;

      var cloudProjectDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectOverviewDto>(
          "ProjectManager", "GetProjectOverviewByIdAsync", new ProjectIdDto { ProjectId = project.Id });

      // Cloud values win where present. Flavor and UsesShadcnUi fall back to the local project.
      // The planning and version-flow fields fall back to false, null or the enum default.
      // Example: if the cloud overview call returns null, Flavor is project.Flavor and
      // InitialPlanningComplete is false.
      var dtoOut = new ProjectOverviewDto
      {
        Id = project.Id,
        WorkspaceId = provInfo.WorkspaceId,
        UserFriendlyName = project.UserFriendlyName ?? project.Name,
        Name = project.Name,
        Description = project.Description,
        Flavor = cloudProjectDto?.Flavor ?? project.Flavor,
        Overview = overview,
        UsesShadcnUi = cloudProjectDto?.UsesShadcnUi ?? project.UsesShadcnUi,
        WorkflowCount = workflowCount,
        InitialPlanningComplete = cloudProjectDto?.InitialPlanningComplete ?? false,
        InitialPlanningThreadId = cloudProjectDto?.InitialPlanningThreadId,
        UseVersionFlow = cloudProjectDto?.UseVersionFlow ?? false,
        VersionFlowBuildPath = cloudProjectDto?.VersionFlowBuildPath ?? default(VersionFlowBuildPath),
      };

      //
      // ENSURE PROJECT DIRECTORY EXISTS
      //

      var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
      // This runs only when the local project folder is absent. The callback does no work and
      // returns true, and the result is discarded. UserId!.Value throws if no user id is set.
      if (!Directory.Exists(projectRoot))
      {
        await _sourceControlEngine.WithValidGitPassword<bool>(_userContextService.UserId!.Value, async (pwd) =>
        {
          await Task.CompletedTask;
          return true;
        });
      }

      return dtoOut;
    }

    /// <summary>
    /// Failures are reported as Success = false rather than thrown. Any exception inside the try
    /// becomes a response carrying the exception's message. The localizer is created outside the
    /// try, so an error there still propagates.
    /// </summary>
    public async Task<PrepareLatestMainForLocalRunResponseDto> PrepareLatestMainForLocalRunAsync(ProjectIdDto dto)
    {
      var localizer = await _localizerFactory.CreateAsync();
      try
      {
        var project = await GetProjectByIdAsync(dto.ProjectId);
        if (project == null)
          return new PrepareLatestMainForLocalRunResponseDto { Success = false, Message = localizer.T(LocalStringKey.Common_ProjectNotFound) };

        var userInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserInfoDto>(
          "UserManager", "GetUserInfoAsync", new GetUserInfoRequestDto());

        var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
        // Uses the user's Gitea user name and the "origin" remote against the project's root
        // folder.
        var prep = await _sourceControlEngine.PrepareLatestMainForRunAsync(
          projectRoot,
          userInfo.GiteaUserName,
          remoteName: "origin");

        if (!prep.Success)
        {
          var fail = new PrepareLatestMainForLocalRunResponseDto
          {
            Success = false,
            Message = prep.UserMessage ?? string.Empty,
          };
          // If reading the branch fails, CurrentBranchName stays unset, so the task lookup below
          // is skipped.
          try
          {
            fail.CurrentBranchName = _localGitAccessor.GetCurrentBranch(projectRoot);
          }
          catch
          {
            // Best effort enrichment.
          }

          if (!string.IsNullOrWhiteSpace(fail.CurrentBranchName))
          {
            // This lookup may fail for branches without a task; that failure is swallowed and the
            // response goes out with only the branch name.
            try
            {
              var taskLookup = await _cloudServiceAccessor.InvokeCloudMethodAsync<GetTaskByBranchNameResponseDto>(
                "TaskManager",
                "GetTaskByBranchName",
                new GetTaskByBranchNameRequestDto { ProjectId = dto.ProjectId, BranchName = fail.CurrentBranchName });

              if (taskLookup?.Task != null)
              {
                fail.RelatedTaskId = taskLookup.Task.Id.ToString();
                // Only InDevelopment and InReview map to the TaskRun action. For any other status
                // RelatedTaskId is still set, but CtaKind stays null.
                fail.CtaKind = taskLookup.Task.Status switch
                {
                  Domain.Enums.TaskStatus.InDevelopment => GitCheckoutBlockedCtaKind.TaskRun,
                  Domain.Enums.TaskStatus.InReview => GitCheckoutBlockedCtaKind.TaskRun,
                  _ => null,
                };
              }
            }
            catch
            {
              // Branch may not be task-linked.
            }
          }

          return fail;
        }

        return new PrepareLatestMainForLocalRunResponseDto
        {
          Success = true,
          Message = localizer.T(LocalStringKey.Project_PrepareLatestMainCheckedOut),
        };
      }
      catch (Exception ex)
      {
        return new PrepareLatestMainForLocalRunResponseDto { Success = false, Message = ex.Message };
      }
    }
  }
}
