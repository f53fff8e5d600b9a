/*
 * Streams progress for creating an environment. For a Team Setup project, a requested name that
 * clashes with an existing environment's Azure name is rejected. For a version-flow project, a
 * role is required and the cloud is asked to begin provisioning, and the returned operation id is
 * kept. The local setup stream then runs through ProvisioningOperationRunner, which also gets the
 * finish-wait cloud call and a recovery message. Each early failure yields one completed,
 * unsuccessful progress item and ends the stream.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Contracts.Domain;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Donations;
using Contracts.Dto.Environments;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Engines.EnvironmentProvisioning;
using App.Local.Managers.Abstractions;
using App.Local.Models.EnvironmentDeployment;
using App.Local.Models.Projects;
using App.Local.Models.Versions;
using App.Local.Services;
using App.Local.Settings;
using App.Local.Workers;
using App.Local.Serialization;
using App.ServiceInvoker.Interfaces;
using App.Local.Serialization.Converters;
using App.Local.Services.EventHandlers;
using App.Local.Services.StateProviders;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.Local.Utilities.Guards;
using Microsoft.Extensions.Configuration;
using LibGit2Sharp;
using App.Local.Utilities.Authentication;

namespace App.Local.Managers
{
    public partial class LocalProjectManager : IManagerService
    {
        public async IAsyncEnumerable<EnvironmentOperationProgressDto> CreateEnvironmentStreamAsync(
            CreateEnvironmentRequestDto request,
            CancellationToken cancellationToken = default)
        {
            var project = await GetProjectByIdAsync(request.ProjectId);
            // A project with no provider set is compared as the enum's default value.
            if (project.DeploymentProvider.GetValueOrDefault() == DeploymentProviderType.TeamSetup)
            {
                // The existing names are null when the project has no environment list. A non-null
                // result counts as a clash and goes into the message after the trimmed requested
                // name.
                var clashingEnvironment = FindAzureNameClash(
                    project.Environments?.Select(environment => environment.Name),
                    request.EnvironmentName);
                if (clashingEnvironment is not null)
                {
                    // The trimmed name is used both in the message and in the item's
                    // EnvironmentName; a null name stays null.
                    var name = request.EnvironmentName?.Trim();
                    var localizer = await _localizerFactory.CreateAsync();
                    yield return new EnvironmentOperationProgressDto
                    {
                        EnvironmentName = name,
                        Completed = true,
                        Success = false,
                        ErrorMessage = string.Format(
                            localizer.T(LocalStringKey.Project_EnvironmentAzureNameTaken),
                            name,
                            clashingEnvironment)
                    };
                    yield break;
                }
            }

            Guid? operationId = null;
            // A null UseVersionFlow counts as false, so such projects skip the cloud begin call
            // and run with a null operation id.
            if (project.UseVersionFlow ?? false)
            {
                // The role is checked before any cloud call, so nothing is started on the cloud
                // side without one.
                if (request.Role == null)
                {
                    yield return new EnvironmentOperationProgressDto
                    {
                        Completed = true,
                        Success = false,
                        ErrorMessage = "Choose Test or Live."
                    };
                    yield break;
                }

                // The cloud method is called by name. Its operation id links this local run to the
                // later finish-wait call.
                var provisioningResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<BeginVersionEnvironmentProvisioningResponseDto>(
                    "ProjectManager",
                    "BeginVersionEnvironmentProvisioningAsync",
                    new BeginVersionEnvironmentProvisioningRequestDto
                    {
                        ProjectId = request.ProjectId,
                        EnvironmentName = request.EnvironmentName,
                        Role = request.Role.Value,
                        Description = request.Description,
                        ZensaVexCloudTier = request.ZensaVexCloudTier,
                    });

                // A reported success with no operation id is still treated as a failure, because
                // the finish-wait call needs that id.
                if (!provisioningResult.Success || provisioningResult.OperationId == null)
                {
                    yield return new EnvironmentOperationProgressDto
                    {
                        Completed = true,
                        Success = false,
                        ErrorMessage = provisioningResult.Message
                    };
                    yield break;
                }

                // From here operationId is non-null only on the version-flow path, and the
                // runner's lambdas capture this variable.
                operationId = provisioningResult.OperationId;
            }

            // The recovery message is built only when an operation exists; otherwise the runner
            // receives null.
            var needsRecoveryMessage = operationId.HasValue
                ? string.Format(
                    (await _localizerFactory.CreateAsync()).T(LocalStringKey.Project_SetupNeedsRecoveryToRetry),
                    request.EnvironmentName?.Trim())
                : null;
            // The runner drives the local setup stream and is given the finish-wait call and the
            // recovery message. Outside version flow there is no operation, so nothing is
            // finished.
            await foreach (var progress in ProvisioningOperationRunner.RunAsync(
                requireRecovery => CreateEnvironmentOperationStreamAsync(
                    request,
                    operationId,
                    requireRecovery),
                () => operationId is null ? Task.CompletedTask : _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ProjectManager",
                    "FinishVersionEnvironmentProvisioningWaitAsync",
                    new FinishVersionEnvironmentProvisioningWaitRequestDto
                    {
                        ProjectId = request.ProjectId,
                        OperationId = operationId.Value
                    }),
                needsRecoveryMessage))
            {
                // Each item from the runner is passed on unchanged and in order.
                yield return progress;
            }
        }
    }
}
