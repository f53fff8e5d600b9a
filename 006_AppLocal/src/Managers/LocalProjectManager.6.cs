/*
 * Creates or reuses a named non-production environment on a project, yielding one shared progress
 * object as each stage moves forward. The request is validated first. Supabase and the cloud
 * provider (ZensaVexCloud or Azure) then each run a preflight check. The environment record and
 * its config are saved before any provider work starts. After that the provider and Supabase
 * engines run in a fixed order: provider provisioning, then Supabase provisioning, then the
 * provider's finalize step, then Supabase's finalize step. Every failure yields an error and ends
 * the stream, so later stages run only after earlier ones succeed.
 */
using App.Local.Engines;
using App.Local.Engines.CodeChange;
using App.Local.Engines.EnvironmentProvisioning;
using App.Local.Engines.Executors;
using App.Local.Engines.Git;
using App.Local.Managers.Shared;
using App.Local.Models.CodeChange;
using App.Local.Models.EnvironmentProvisioning;
using App.Local.Services.ProjectReporting;
using App.Local.Services.Repository;
using App.Local.Services.Vault;
using App.Local.Utilities.Extensions;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Database;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.CodeChange;
using Contracts.Dto.Developers;
using Contracts.Dto.Environments;
using Contracts.Utility;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace App.Local.Managers
{
	public partial class LocalProjectManager : IManagerService
	{
		/// <summary>
		/// Provisions a non-production environment for a project
		/// </summary>
		/// <param name="request">The provisioning request</param>
		/// <param name="operationId">The provisioning operation identifier stored on the project</param>
		/// <param name="requireRecovery">Invoked before the provider provisioning starts</param>
		/// <returns>Progress updates of the provisioning operation</returns>
		public async IAsyncEnumerable<EnvironmentOperationProgressDto> ProvisionNonProductionEnvironmentAsync(
			NonProductionEnvironmentRequestDto request,
			string operationId,
			Action requireRecovery)
		{
			// The localizer and progress object are created before validation, so even the
			// earliest errors come out localized and on the same progress stream.
			var localizer = await _localizerFactory.CreateAsync();
			var progress = new EnvironmentOperationProgressDto
			{
				Steps = [],
			};
			// A current user id must be present; if UserId is null, reading Value throws before
			// anything is yielded.
			Guid userId = _userContextService.UserId!.Value;

			ProjectFullDto? project = null;
			ProjectProvisioningInfoDto? azureProvisioningInfo = null;
			string? error = null;
			// The trimmed name is written back onto the request, so every later lookup and the
			// persisted record use the trimmed form.
			request.EnvironmentName = (request.EnvironmentName ?? string.Empty).Trim();
			// Accepts 1 to 20 characters made only of ASCII letters, digits, spaces and hyphens.
			// For example, "Dev Env-1" passes, while "dev_env" fails because of the underscore.
			if (string.IsNullOrWhiteSpace(request.EnvironmentName) ||
				request.EnvironmentName.Length > 20 ||
				!Regex.IsMatch(request.EnvironmentName, "^[A-Za-z0-9 \\-]+$"))
			{
				yield return progress.WithError(localizer.T(LocalStringKey.Project_EnvironmentNameInvalid));
				yield break;
			}

			var existingProject = await GetProjectByIdAsync(request.ProjectId);
			if (existingProject == null)
			{
				yield return progress.WithError(localizer.T(LocalStringKey.Common_ProjectNotFound));
				yield break;
			}

			// Reusing an existing name, compared case-insensitively, skips the count limit. With a
			// maximum of 3 and three environments already present, "staging" is accepted if it
			// already exists, but a new name is rejected.
			var hasEnvironmentWithSameName = existingProject.Environments?.Any(env =>
				env.Name.Equals(request.EnvironmentName.Trim(), StringComparison.OrdinalIgnoreCase)) ?? false;
			var maximumEnvironmentCount = Project.GetMaximumEnvironmentCount(existingProject.UseVersionFlow == true);
			if (!hasEnvironmentWithSameName && (existingProject.Environments?.Count ?? 0) >= maximumEnvironmentCount)
			{
				yield return progress.WithError(string.Format(localizer.T(LocalStringKey.Project_EnvironmentLimitReached), maximumEnvironmentCount));
				yield break;
			}

			// In version-flow projects the request needs a defined role, and no existing
			// environment may already have the name Project.GetEnvironmentName gives for that
			// role. A missing role or an undefined enum value fails this check too.
			if (existingProject.UseVersionFlow == true &&
				!(request.Role is { } role &&
				Enum.IsDefined(role) &&
				!existingProject.Environments.Any(env =>
					env.Name.Equals(Project.GetEnvironmentName(role), StringComparison.OrdinalIgnoreCase))))
			{
				yield return progress.WithError("Choose a different name. Another copy already uses this one.");
				yield break;
			}

			// A null provider counts as the enum's default value; only an exact ZensaVexCloud
			// match takes the ZensaVexCloud path, and every other value takes the Azure path.
			var isZensaVexCloudProvisioning = existingProject.DeploymentProvider.GetValueOrDefault()
				== DeploymentProviderType.ZensaVexCloud;
			var preflightStep = new EnvironmentOperationStepDto
			{
				StepName = localizer.T(LocalStringKey.Project_StepPreflightChecks),
				IsCompleted = false
			};
			progress.EnvironmentName = request.EnvironmentName;
			progress.Steps.Add(preflightStep);
			// The preflight step is shown as not yet completed before any remote check runs.
			yield return progress.WithProgress();

			// Supabase preflight always runs, whichever cloud provider the project uses.
			var preflightResult = await _supabaseEnvironmentProvisioningEngine.PreflightAsync(request);
			if ((preflightResult == null) || !preflightResult.Success)
			{
				// A null preflight result leaves all three Supabase flags false and falls back to
				// a generic organization-access message.
				progress.SupabaseTokenExpired = preflightResult?.SupabaseTokenExpired ?? false;
				progress.SupabaseOrganizationAccessRequired = preflightResult?.SupabaseOrganizationAccessRequired ?? false;
				progress.SupabaseOperationForbidden = preflightResult?.SupabaseOperationForbidden ?? false;
				preflightStep.ErrorMessage = preflightResult?.Message
					?? localizer.T(LocalStringKey.Project_SupabaseOrganizationAccessCheckFailed);
				yield return progress.WithProgress();
				yield return progress.WithError(preflightStep.ErrorMessage);
				yield break;
			}

			// Only one cloud preflight runs, chosen by provider, and its result must succeed
			// independently of the Supabase result.
			EnvironmentPreflightResultDto? cloudPreflightResult;
			if (isZensaVexCloudProvisioning)
			{
				cloudPreflightResult = await _zensaVexCloudProvisioningEngine.PreflightAsync(request);
			}
			else
			{
				cloudPreflightResult = await _azureEnvironmentProvisioningEngine.PreflightAsync(request);
			}
			if ((cloudPreflightResult == null) || !cloudPreflightResult.Success)
			{
				if (!isZensaVexCloudProvisioning)
				{
					// The reauth flag is only surfaced for Azure; ZensaVexCloud failures never set
					// it.
					progress.AzureReauthRequired = cloudPreflightResult?.AzureReauthRequired ?? false;
				}
				preflightStep.ErrorMessage = cloudPreflightResult?.Message
					?? (isZensaVexCloudProvisioning
						? localizer.T(LocalStringKey.Project_FailedToCreateEnvironment)
						: localizer.T(LocalStringKey.Project_AzureAuthRequired));
				yield return progress.WithProgress();
				yield return progress.WithError(preflightStep.ErrorMessage);
				yield break;
			}

			// Provisioning info from the cloud preflight takes precedence, and the Supabase
			// preflight's info is used only when the cloud result has none.
			azureProvisioningInfo = cloudPreflightResult.ProvisioningInfo ?? preflightResult.ProvisioningInfo;
			if (azureProvisioningInfo == null)
			{
				preflightStep.ErrorMessage = localizer.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound);
				yield return progress.WithProgress();
				yield return progress.WithError(preflightStep.ErrorMessage);
				yield break;
			}
			else {preflightStep.IsCompleted = true;}

			yield return progress.WithProgress();

			preflightStep = null;
			// The project comes from the cloud preflight if present, then from the Supabase
			// preflight, and otherwise the copy loaded above is used.
			project = cloudPreflightResult.Project ?? preflightResult.Project ?? existingProject;
			if (project == null)
			{
				yield return progress.WithError(localizer.T(LocalStringKey.Common_ProjectNotFound));
				yield break;
			}
			// The operation id is stamped on the project so it is included in every
			// UpdateProjectInfo save below.
			project.ProvisioningOperationId = operationId;

			var environment = project.Environments.FirstOrDefault(e => e.Name.Equals(request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
			if (environment == null)
			{
				//Environment isn't there so create it
				environment = new ProjectEnvironmentDto
				{
					Name = request.EnvironmentName,
					Role = request.Role,
					LifecycleState = EnvironmentLifecycleState.Provisioning,
					ConfigValues = []
				};
			}

			// True exactly when no environment matched the lookup above, so only a newly built
			// environment is appended and saved as a bare record here.
			if (project.Environments.All(env => !env.Name.Equals(request.EnvironmentName, StringComparison.OrdinalIgnoreCase)))
			{
				project.Environments.Add(environment);

				string? updateMessage = null;
				try
				{
					// Both the false-result case and the thrown-exception case end as a message,
					// and any message stops the stream.
					var saveResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
						"ProjectManager", "UpdateProjectInfo", project, false, false);
					if (saveResult == null || !saveResult.Success)
					{
						updateMessage = saveResult?.Message ?? localizer.T(LocalStringKey.Project_FailedToInitializeEnvironmentRecord);
					}
				}
				catch (Exception updateEx)
				{
					updateMessage = string.Format(localizer.T(LocalStringKey.Project_FailedToInitializeEnvironmentRecord), updateEx.Message);
				}
				if (!string.IsNullOrWhiteSpace(updateMessage))
				{
					yield return progress.WithError(updateMessage);
					yield break;
				}
				updateMessage = null;
			}

			// The cloud config, then the Azure config, then the copied or explicit values are
			// applied to the environment in that order, before the config save.
			SetCloudConfig(project, environment);
			SetAzureConfig(project, environment);
			EnvironmentConfigCopyEngine.Apply(
				project,
				environment,
				request.CopySettingsFromEnvironmentName,
				request.ConfigValues);
			// Saved separately from the bare record, so a new environment is written twice: once
			// without config and once with it.
			string? persistMessage = null;
			try
			{
				var saveResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
					"ProjectManager", "UpdateProjectInfo", project, false, false);
				if (saveResult == null || !saveResult.Success)
				{
					persistMessage = saveResult?.Message ?? localizer.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig);
				}
			}
			catch (Exception saveEx)
			{
				persistMessage = string.Format(localizer.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig), saveEx.Message);
			}
			if (!string.IsNullOrWhiteSpace(persistMessage))
			{
				yield return progress.WithError(persistMessage);
				yield break;
			}
			persistMessage = null;

			// Store database password BEFORE the create command runs to avoid race condition
			// where engine tries to read it before it's been saved
			var context = new EnvironmentProvisioningContext
			{
				UserId = userId,
				Request = request,
				ProvisioningInfo = azureProvisioningInfo,
				Project = project,
				Environment = environment
			};

			string? databasePasswordSaveError = null;
			try
			{
				await _supabaseEnvironmentProvisioningEngine.SaveDatabasePasswordBeforeCreateAsync(context);
			}
			catch (Exception saveEx)
			{
				// A password save failure reuses the persist-config message and stops before any
				// provider work.
				databasePasswordSaveError = string.Format(localizer.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig), saveEx.Message);
			}
			if (!string.IsNullOrWhiteSpace(databasePasswordSaveError))
			{
				yield return progress.WithError(databasePasswordSaveError);
				yield break;
			}

			// The provider engine chosen here is used for both provisioning and finalizing,
			// keeping the two stages on the same provider.
			var providerEngine = isZensaVexCloudProvisioning
				? (IEnvironmentProvisioningEngine)_zensaVexCloudProvisioningEngine
				: _azureEnvironmentProvisioningEngine;
			// Called only after every save above has succeeded and just before the first provider
			// engine starts.
			requireRecovery();

			await foreach (var entry in providerEngine.ProvisionAsync(context))
			{
				// Each engine entry replaces the whole step list instead of appending to it.
				progress.Steps = entry.Steps;
				yield return progress.WithProgress();
				if (entry.Completed && !entry.Success)
				{
					// The failure text is the entry's own error if present, then the first step
					// that carries an error, then a fixed fallback.
					var failureMessage = entry.ErrorMessage
						?? entry.Steps?.FirstOrDefault(step => !string.IsNullOrWhiteSpace(step.ErrorMessage))?.ErrorMessage
						?? "Environment provisioning failed.";
					yield return progress.WithError(failureMessage);
					yield break;
				}
			}

			error = null;
			try
			{
				// The project is reloaded and the environment found again by name, so the later
				// engines and the final save work on fresh instances rather than those built
				// before provider provisioning.
				project = await GetProjectByIdAsync(request.ProjectId);
				project.ProvisioningOperationId = operationId;

				environment = project.Environments.FirstOrDefault(e => e.Name.Equals(request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
				if (environment == null)
				{
					error = string.Format(
						localizer.T(LocalStringKey.Project_EnvironmentNotFoundInProjectNamed),
						request.EnvironmentName,
						project.Name);
				}
				else
				{
					// The context is rebuilt around the reloaded objects; the request, user and
					// provisioning info carry over unchanged.
					context = new EnvironmentProvisioningContext
					{
						UserId = userId,
						Request = request,
						ProvisioningInfo = azureProvisioningInfo,
						Project = project,
						Environment = environment
					};
				}
			}
			catch (Exception reloadEx)
			{
				error = string.Format(localizer.T(LocalStringKey.Project_ProjectNotFoundWithError), reloadEx.Message);
			}
			if (!string.IsNullOrWhiteSpace(error))
			{
				yield return progress.WithError(error);
				yield break;
			}

			// Supabase provisioning runs only after provider provisioning has finished without a
			// failed completed entry.
			await foreach (var entry in _supabaseEnvironmentProvisioningEngine.ProvisionAsync(context))
			{
				progress.Steps = entry.Steps;
				yield return progress.WithProgress();
				if (entry.Completed && !entry.Success)
				{
					var failureMessage = entry.ErrorMessage
						?? entry.Steps?.FirstOrDefault(step => !string.IsNullOrWhiteSpace(step.ErrorMessage))?.ErrorMessage
						?? "Environment provisioning failed.";
					yield return progress.WithError(failureMessage);
					yield break;
				}
			}

			// The provider's finalize step runs after Supabase provisioning and before Supabase's
			// own finalize step.
			await foreach (var entry in providerEngine.FinalizeAsync(context))
			{
				progress.Steps = entry.Steps;
				yield return progress.WithProgress();
				if (entry.Completed && !entry.Success)
				{
					var failureMessage = entry.ErrorMessage
						?? entry.Steps?.FirstOrDefault(step => !string.IsNullOrWhiteSpace(step.ErrorMessage))?.ErrorMessage
						?? "Environment provisioning failed.";
					yield return progress.WithError(failureMessage);
					yield break;
				}
			}

			await foreach (var entry in _supabaseEnvironmentProvisioningEngine.FinalizeAsync(context))
			{
				progress.Steps = entry.Steps;
				yield return progress.WithProgress();
				if (entry.Completed && !entry.Success)
				{
					var failureMessage = entry.ErrorMessage
						?? entry.Steps?.FirstOrDefault(step => !string.IsNullOrWhiteSpace(step.ErrorMessage))?.ErrorMessage
						?? "Environment provisioning failed.";
					yield return progress.WithError(failureMessage);
					yield break;
				}
			}

			// The config steps are reapplied, because the reloaded project and environment are
			// different instances from the ones configured earlier.
			SetCloudConfig(project, environment);
			SetAzureConfig(project, environment);
			EnvironmentConfigCopyEngine.Apply(
				project,
				environment,
				request.CopySettingsFromEnvironmentName,
				request.ConfigValues);
			// Validation errors are cleared and the state is set to Ready only after all four
			// engine stages succeed, so the final save records a ready environment.
			ClearEnvironmentValidationErrors(environment);
			environment.LifecycleState = EnvironmentLifecycleState.Ready;
			string? finalSaveMessage = null;
			try
			{
				var saveResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
					"ProjectManager", "UpdateProjectInfo", project, false, false);
				if (saveResult == null || !saveResult.Success)
				{
					finalSaveMessage = saveResult?.Message ?? localizer.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig);
				}
			}
			catch (Exception saveEx)
			{
				finalSaveMessage = string.Format(localizer.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig), saveEx.Message);
			}
			if (!string.IsNullOrWhiteSpace(finalSaveMessage))
			{
				yield return progress.WithError(finalSaveMessage);
				yield break;
			}
			finalSaveMessage = null;
			// Success is yielded only once the final save returns a successful result.
			yield return progress.WithSuccess();
		}
	}
}
