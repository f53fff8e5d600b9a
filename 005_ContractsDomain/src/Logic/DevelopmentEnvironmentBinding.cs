/*
 * Decides which environment of a project serves as its development environment and whether that
 * environment is ready for building and running locally. Find picks the bound environment, and
 * IsMain, IsReady and RequireReady build on it. GetMissingBackingConfiguration lists in readable
 * labels what an environment still lacks. Clear removes the binding and blanks the project's own
 * entries for the keys in ConfigKeys.
 */
using Contracts.Domain.Database;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public static class DevelopmentEnvironmentBinding
{
    public const string SetupRequiredMessage = "Finish Test setup from Project Home before building or running locally.";

    public static readonly string[] ConfigKeys =
    {
        "SupabaseId", "SupabaseHost", "SupabasePort", "SupabasePublishableKey",
        "SupabaseDatabasePassword", "SupabaseSecretKey", "SupabaseAnonKey", "SupabaseJwtKey", "SupabaseServiceRoleKey"
    };

    /// <summary>
    /// True only for BackEnd entries whose name is in ConfigKeys, ignoring case. "supabasehost" of
    /// type BackEnd counts, while the same name with another type does not.
    /// </summary>
    public static bool OwnsConfig(string name, ConfigType type) =>
        type == ConfigType.BackEnd &&
        ConfigKeys.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// With a name bound on the project, returns the Development-role environment of that name, or
    /// null if none matches. Without a name it falls back to the only Development environment, so
    /// zero or two such environments give null.
    /// </summary>
    public static ApplicationEnvironment? Find(Project project)
    {
        List<ApplicationEnvironment> developmentEnvironments = project.Environments
            .Where(environment => environment.Role == EnvironmentRole.Development)
            .ToList();
        if (!string.IsNullOrWhiteSpace(project.DevelopmentEnvironmentName))
            return developmentEnvironments.FirstOrDefault(environment =>
                string.Equals(environment.Name, project.DevelopmentEnvironmentName, StringComparison.OrdinalIgnoreCase));
        return developmentEnvironments.Count == 1 ? developmentEnvironments[0] : null;
    }

    public static bool IsMain(Project project, ApplicationEnvironment environment)
    {
        ApplicationEnvironment? main = Find(project);
        // Compares by name only, ignoring case, so a different object with the main environment's
        // name also counts.
        return main is not null && string.Equals(main.Name, environment.Name, StringComparison.OrdinalIgnoreCase);
    }

    public static bool HasBackingConfiguration(ApplicationEnvironment environment) =>
        GetMissingBackingConfiguration(environment).Count == 0;

    /// <summary>
    /// Every check adds a label instead of stopping, so the caller sees all gaps at once. The four
    /// keys below must exist as non-secret BackEnd entries, and their names compare exactly, unlike
    /// OwnsConfig. A Ready environment with all values real and a stored password gives an empty
    /// list.
    /// </summary>
    public static List<string> GetMissingBackingConfiguration(ApplicationEnvironment environment)
    {
        var missing = new List<string>();
        if (environment.LifecycleState != EnvironmentLifecycleState.Ready) missing.Add("completed provisioning");
        if (!HasRealSupabaseIdentity(environment.SupabaseProjectRef)) missing.Add("Supabase project reference");
        if (!HasRealSupabaseIdentity(environment.SupabaseHost)) missing.Add("database host");
        if (!HasRealSupabaseIdentity(environment.SupabasePort)) missing.Add("database port");
        foreach (string? key in new[] { "SupabaseId", "SupabaseHost", "SupabasePort", "SupabasePublishableKey" })
            if (!HasRealSupabaseIdentity(environment.ConfigValues.FirstOrDefault(c => c.Name == key && c.Type == ConfigType.BackEnd && !c.IsSecret)?.Value))
                missing.Add(key);
        // The password counts only as a secret BackEnd entry with a non-empty SecretId; its Value
        // is never read.
        if (!environment.ConfigValues.Any(c => c.Name == "SupabaseDatabasePassword" && c.Type == ConfigType.BackEnd && c.IsSecret && c.SecretId != null && c.SecretId != Guid.Empty))
            missing.Add("database password");
        return missing;
    }

    /// <summary>
    /// Beyond the backing checks, the project must name this environment explicitly, so Find's
    /// single-environment fallback is not enough. Setup must also be marked complete, and a secret
    /// SupabaseSecretKey with a non-empty SecretId must exist.
    /// </summary>
    public static bool IsReady(Project project)
    {
        var environment = Find(project);
        return environment is not null &&
               HasBackingConfiguration(environment) &&
               string.Equals(project.DevelopmentEnvironmentName, environment.Name, StringComparison.OrdinalIgnoreCase) &&
               project.DevelopmentEnvironmentSetupCompletedAtUtc is not null &&
               environment.ConfigValues.Any(c => c.Name == "SupabaseSecretKey" && c.Type == ConfigType.BackEnd && c.IsSecret && c.SecretId != null && c.SecretId != Guid.Empty);
    }

    /// <summary>
    /// Find runs a second time after IsReady has passed; when IsReady is false, the call throws
    /// InvalidOperationException carrying SetupRequiredMessage.
    /// </summary>
    public static ApplicationEnvironment RequireReady(Project project) =>
        IsReady(project) ? Find(project)! : throw new InvalidOperationException(SetupRequiredMessage);

    /// <summary>
    /// Only the project's own ConfigValues are blanked; entries stored on each environment are left
    /// as they are.
    /// </summary>
    public static void Clear(Project project)
    {
        project.DevelopmentEnvironmentName = string.Empty;
        project.DevelopmentEnvironmentSetupCompletedAtUtc = null;
        foreach (ConfigValue value in project.ConfigValues.Where(c => OwnsConfig(c.Name, c.Type)))
        {
            value.Value = null;
            value.SecretId = null;
        }
    }

    /// <summary>
    /// Null, empty, whitespace and "default" in any casing all count as placeholders rather than a
    /// real identity.
    /// </summary>
    internal static bool HasRealSupabaseIdentity(string? value) =>
        !string.IsNullOrWhiteSpace(value) && !string.Equals(value, "default", StringComparison.OrdinalIgnoreCase);
}
