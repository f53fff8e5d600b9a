/*
 * Tells whether an environment still has any cloud resources recorded: a Supabase project, an
 * Azure plan, app service or static web app, or a ZensaVex cloud machine. A single non-blank name
 * or set id is enough for true.
 */
using Contracts.Domain.Database;

namespace Contracts.Domain.Logic;

public static class EnvironmentResources
{
    public static bool HasResources(ApplicationEnvironment environment) =>
        !string.IsNullOrWhiteSpace(environment.SupabaseProjectRef) ||
        !string.IsNullOrWhiteSpace(environment.AzureAppServicePlanName) ||
        !string.IsNullOrWhiteSpace(environment.AzureAppServiceName) ||
        !string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName) ||
        HasZensaVexCloudMachine(environment);

    /// <summary>
    /// Any one of machine id, firewall id, SSH key id or either key secret id counts; zero and
    /// Guid.Empty mean unset.
    /// </summary>
    public static bool HasZensaVexCloudMachine(ApplicationEnvironment environment) =>
        !string.IsNullOrWhiteSpace(environment.ZensaVexCloudMachineId) ||
        !string.IsNullOrWhiteSpace(environment.ZensaVexCloudFirewallId) ||
        environment.ZensaVexCloudSshKeyId != 0 ||
        environment.ZensaVexCloudSshKeyFingerprintSecretId != Guid.Empty ||
        environment.ZensaVexCloudSshPrivateKeySecretId != Guid.Empty;
}
