using Contracts.Dto;

namespace App.Local.Engines;

/// <summary>
/// Fills a new environment's settings from another environment of the same project and from
/// values given with the request.
/// </summary>
public static class EnvironmentConfigCopyEngine
{
    /// <summary>
    /// Values of the source environment (matched by name ignoring case, never the target itself)
    /// are copied first, then the given values; both replace an entry of the same name and type.
    /// A secret's value is never copied from another environment: the entry keeps only its
    /// secret flag, with a blank value, so the user is asked for it. An existing secret of the
    /// target is left as it is by a copied secret.
    /// </summary>
    public static void Apply(ProjectFullDto project, ProjectEnvironmentDto environment, string? copyFromEnvironmentName, List<ConfigValueDto>? values)
    {
        if (environment.ConfigValues == null) environment.ConfigValues = new List<ConfigValueDto>();

        if (!string.IsNullOrWhiteSpace(copyFromEnvironmentName))
        {
            ProjectEnvironmentDto? source = project.Environments.FirstOrDefault(e =>
                !ReferenceEquals(e, environment) &&
                !string.Equals(e.Name, environment.Name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Name, copyFromEnvironmentName.Trim(), StringComparison.OrdinalIgnoreCase));

            foreach (ConfigValueDto value in source?.ConfigValues ?? new List<ConfigValueDto>())
            {
                ConfigValueDto? existing = Find(environment, value);
                if (value.IsSecret)
                {
                    if (existing == null)
                    {
                        environment.ConfigValues.Add(new ConfigValueDto(value.Name, value.Type, string.Empty, true, description: value.Description));
                    }
                    continue;
                }

                Set(environment, existing, value);
            }
        }

        foreach (ConfigValueDto value in values ?? new List<ConfigValueDto>())
        {
            Set(environment, Find(environment, value), value);
        }
    }

    private static ConfigValueDto? Find(ProjectEnvironmentDto environment, ConfigValueDto value) =>
        environment.ConfigValues.FirstOrDefault(c =>
            string.Equals(c.Name, value.Name, StringComparison.OrdinalIgnoreCase) && c.Type == value.Type);

    private static void Set(ProjectEnvironmentDto environment, ConfigValueDto? existing, ConfigValueDto value)
    {
        if (existing == null)
        {
            environment.ConfigValues.Add(new ConfigValueDto(value.Name, value.Type, value.Value ?? string.Empty, value.IsSecret, value.SecretId, value.Description));
            return;
        }

        existing.Value = value.Value ?? string.Empty;
        existing.IsSecret = value.IsSecret;
        existing.SecretId = value.SecretId;
        existing.Description = value.Description ?? existing.Description;
    }
}
