using System.Net.Http;
using System.Text.Json;
using App.Local.Accessors;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using Contracts.Domain.Enums;
using Contracts.Domain.Exceptions;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.Environments;
using Supabase.Gotrue;

namespace App.Local.Managers;

public partial class LocalProjectManager
{
    /// <summary>
    /// The create-environment entry points (CreateEnvironmentAsync, and CreateEnvironmentStreamAsync
    /// for version flow) run the provisioning pipeline of ProvisionNonProductionEnvironmentAsync.
    /// </summary>
    private IAsyncEnumerable<EnvironmentOperationProgressDto> CreateEnvironmentCoreAsync(
        CreateEnvironmentRequestDto request, Guid? operationId, Action requireRecovery)
        => ProvisionNonProductionEnvironmentAsync(
            request as NonProductionEnvironmentRequestDto ?? new NonProductionEnvironmentRequestDto
            {
                ProjectId = request.ProjectId,
                EnvironmentName = request.EnvironmentName,
                Role = request.Role,
                Description = request.Description,
                ZensaVexCloudTier = request.ZensaVexCloudTier
            },
            operationId?.ToString(),
            requireRecovery);

    private IAsyncEnumerable<EnvironmentOperationProgressDto> CreateEnvironmentOperationStreamAsync(
        CreateEnvironmentRequestDto request, Guid? operationId, Action requireRecovery)
        => CreateEnvironmentCoreAsync(request, operationId, requireRecovery);

    /// <summary>
    /// Project-level settings the environment lacks, then the always-managed app values.
    /// </summary>
    private static void SetCloudConfig(ProjectFullDto project, ProjectEnvironmentDto environment)
    {
        GenerateDefaultProjectConfigs(project, environment);
        GenerateDefaultEnvironmentConfigs(project, environment);
    }

    /// <summary>
    /// The API URL the front end calls, from the environment's hosting address once it has one.
    /// </summary>
    private static void SetAzureConfig(ProjectFullDto project, ProjectEnvironmentDto environment)
        => SetApiUrlFromEnvironment(environment);

    private static void ClearEnvironmentValidationErrors(ProjectEnvironmentDto environment)
        => environment.IssueMessage = null;
}
