/*
 * Describes one deployment environment of an application: its name, role, configuration values,
 * lifecycle state and the deployed version id if any. It also holds optional names and references
 * for Supabase, Azure and ZensaVex Cloud resources. The SSH fields hold a numeric key id and the
 * ids of stored secrets, not key material.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;

namespace Contracts.Domain.Database;

public class ApplicationEnvironment
{
    public string Name { get; set; } = string.Empty;
    public EnvironmentRole Role { get; set; }
    public List<ConfigValue> ConfigValues { get; set; } = new();
    public EnvironmentLifecycleState LifecycleState { get; set; }
    public Guid? DeployedVersionId { get; set; }
    public string? SupabaseProjectRef { get; set; }
    public string? SupabaseHost { get; set; }
    public string? SupabasePort { get; set; }
    public string? AzureAppServicePlanName { get; set; }
    public string? AzureAppServiceName { get; set; }
    public string? AzureStaticWebAppName { get; set; }
    public string? ZensaVexCloudMachineId { get; set; }
    public string? ZensaVexCloudFirewallId { get; set; }
    public long ZensaVexCloudSshKeyId { get; set; }
    public Guid ZensaVexCloudSshKeyFingerprintSecretId { get; set; }
    public Guid ZensaVexCloudSshPrivateKeySecretId { get; set; }
}
