using App.Local.Accessors;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using Contracts.Domain.Exceptions;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.Environments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Azure;
using Azure.ResourceManager;
using Azure.ResourceManager.AppService;
using Azure.ResourceManager.AppService.Models;
using Contracts.Domain.Enums;
using Microsoft.AspNetCore.Html;
using Serilog;
using Supabase.Gotrue;

namespace App.Local.Managers;

public partial class LocalProjectManager
{
    /// <summary>
    /// Returns the URL to open for an environment. Prefers the Azure App Service URL
    /// and falls back to a ZensaVex Cloud preview URL.
    /// </summary>
    internal static string ComputeOpenUrl(ProjectEnvironmentDto env)
    {
        // An Azure App Service URL is used as stored, with no trimming or scheme added.
        if (!string.IsNullOrWhiteSpace(env.AzureAppServiceUrl))
            return env.AzureAppServiceUrl;

        if (!string.IsNullOrWhiteSpace(env.ZensaVexCloudDomainName))
            return "https://" + env.ZensaVexCloudDomainName.Trim().TrimStart('.');

        // An empty string means the environment has no URL to open. Callers treat that as "leave
        // settings untouched".
        return string.Empty;
    }
    /// <summary>
    /// Sets the always-managed VITE_API_URL value on the environment from its open URL.
    /// </summary>
    internal static void SetApiUrlFromEnvironment(ProjectEnvironmentDto env)
    {
        // The list is created even when no URL exists, so afterwards ConfigValues is never null.
        if (env.ConfigValues == null)
            env.ConfigValues = new List<ConfigValueDto>();

        var apiUrl = ComputeOpenUrl(env);
        if (string.IsNullOrWhiteSpace(apiUrl))
            return;

        // Names are matched case-insensitively, and only Text entries count. A VITE_API_URL entry
        // of another type is left as is, and a separate Text entry is added.
        var existing = env.ConfigValues.FirstOrDefault(c =>
            string.Equals(c.Name, "VITE_API_URL", StringComparison.OrdinalIgnoreCase) && c.Type == ConfigType.Text);

        if (existing == null)
        {
            env.ConfigValues.Add(new ConfigValueDto(
                name: "VITE_API_URL",
                type: ConfigType.Text,
                value: apiUrl,
                isSecret: false));
        }
        else
        {
            existing.Value = apiUrl;
            // A value that was previously secret becomes a plain value. Clearing SecretId drops
            // the link to the stored secret.
            existing.IsSecret = false;
            existing.SecretId = null;
        }
    }
    internal static bool IsErrorCleanupStep(EnvironmentOperationStepDto step)
    {
        return !string.IsNullOrWhiteSpace(step.ErrorMessage);
    }
    internal static bool IsErrorCleanupStepWithError(EnvironmentOperationStepDto step)
    {
        return !string.IsNullOrWhiteSpace(step.ErrorMessage);
    }

    /// <summary>
    /// A scratch clone of the environment's branch (the deploy branch carries the environment's
    /// name) from the project's origin, for a desktop build that must not touch the user's working
    /// tree. The caller disposes it.
    /// </summary>
    private Task<LocalGitRepositoryAccessor.DeploymentBuildCheckout> PrepareDeploymentBuildCheckoutAsync(
        ProjectFullDto project, ProjectEnvironmentDto environment, UserInfoDto userInfo, string projectRoot, string gitPassword)
        => Task.Run(() => _localGitAccessor.CreateDeploymentBuildCheckout(
            projectRoot, environment.Name, userInfo.GiteaUserName ?? string.Empty, gitPassword));

    internal static bool IsErrorRecoveryStep(EnvironmentOperationStepDto step)
    {
        // A recovery step must have an error and must not yet be completed. The two cleanup checks
        // above only look for a non-blank error message.
        return !string.IsNullOrWhiteSpace(step.ErrorMessage) && !step.IsCompleted;
    }
}
