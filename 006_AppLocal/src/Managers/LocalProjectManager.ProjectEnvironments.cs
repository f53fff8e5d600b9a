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
using System.Net.Http;
using System.Text.Json;
using Azure;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.AppService;
using Azure.ResourceManager.AppService.Models;
using Contracts.Domain.Enums;
using Supabase.Gotrue;

namespace App.Local.Managers;

public partial class LocalProjectManager
{
    internal static void GenerateDefaultProjectConfigs(ProjectFullDto proj, ProjectEnvironmentDto env)
    {
        // Ensure the environment has a ConfigValues list to populate.
        if (env.ConfigValues == null) env.ConfigValues = new List<ConfigValueDto>();

        // Development-environment-bound configs are never replicated into project gaps; the DEV env owns their lifecycle.
        foreach (ConfigValueDto projectConfig in proj.ConfigValues ?? new List<ConfigValueDto>())
        {
            // This skip applies only when UseVersionFlow is explicitly true. A null or false value
            // copies every project config.
            if (proj.UseVersionFlow == true && DevelopmentEnvironmentBinding.OwnsConfig(projectConfig.Name, projectConfig.Type))
                continue;

            // An entry already in the environment, matched case-insensitively by name and also by
            // type, is never overwritten. This method only fills in what is missing.
            ConfigValueDto envConfig = env.ConfigValues.FirstOrDefault(c =>
                string.Equals(c.Name, projectConfig.Name, StringComparison.OrdinalIgnoreCase) && c.Type == projectConfig.Type);

            if (envConfig == null)
            {
                // Missing in environment: copy from project. Never clone secret values; preserve the
                // project's IsSecret only as a flag so the UI can render a blank secret input.
                env.ConfigValues.Add(new ConfigValueDto(
                    name: projectConfig.Name,
                    type: projectConfig.Type,
                    value: projectConfig.IsSecret ? string.Empty : projectConfig.Value,
                    isSecret: projectConfig.IsSecret,
                    description: projectConfig.Description));
            }
        }
    }
    /// <summary>
    /// Unlike GenerateDefaultProjectConfigs, this overwrites existing entries. It does so every
    /// time it runs, whatever the user changed.
    /// </summary>
    internal static void GenerateDefaultEnvironmentConfigs(ProjectFullDto proj, ProjectEnvironmentDto env)
    {
        // Ensure the environment has a ConfigValues list to populate.
        if (env.ConfigValues == null) env.ConfigValues = new List<ConfigValueDto>();

        // Compute a user-friendly logical name if not already set
        string friendly = proj.UserFriendlyName ?? proj.Name;
        // A missing description becomes an empty string, so VITE_APP_DESCRIPTION is always present
        // and never null.
        string? description = proj.Description ?? string.Empty;

        // Overwrite logical app config
        AddOrUpdateStr("AppName", ConfigType.Backend, friendly);

        // Always allow sign up explicitly
        AddOrUpdateStr("VITE_ALLOW_SIGNUP", ConfigType.Text, "true");

        // Frontend aliases
        AddOrUpdateStr("VITE_APP_NAME", ConfigType.Text, friendly);
        AddOrUpdateStr("VITE_APP_DESCRIPTION", ConfigType.Text, description);

        // The match is by case-insensitive name plus type. A matching entry is rewritten as
        // non-secret and unlinked from any stored secret, so these values are always stored in
        // plain text.
        void AddOrUpdateStr(string name, ConfigType type, string? value)
        {
            ConfigValueDto existing = env.ConfigValues.FirstOrDefault(c =>
                string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase) && c.Type == type);
            if (existing == null)
                env.ConfigValues.Add(new ConfigValueDto(name, type, value, false));
            else
            {
                existing.Value = value;
                existing.IsSecret = false;
                existing.SecretId = null;
            }
        }
    }
}
