/*
 * Describes one environment of a project: its name, role and lifecycle state, its config values,
 * the deployed commit, any issue text, and hosting details for Supabase, Azure App Service, Azure
 * Static Web App, cloud machine hosting and a primary custom domain.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class ProjectEnvironmentDto
{
    public string Name { get; set; } = string.Empty;
    public EnvironmentRole? Role { get; set; }
    public EnvironmentLifecycleState LifecycleState { get; set; }
    public List<ConfigValueDto> ConfigValues { get; set; } = new();
    public string? CommitSha { get; set; }
    public string? IssueMessage { get; set; }
    public string? SupabaseProjectName { get; set; }
    public string? SupabaseProjectRef { get; set; }
    public string? SupabaseHost { get; set; }
    public string? SupabasePort { get; set; }
    public string? AzureAppServicePlanName { get; set; }
    public string? AzureAppServicePlanId { get; set; }
    public string? AzureAppServicePlanSku { get; set; }
    public string? AzureAppServiceName { get; set; }
    public string? AzureAppServiceUrl { get; set; }
    /// <summary>
    /// The publish profile here and the deployment token further down are held as nullable Guid
    /// ids.
    /// </summary>
    public Guid? AzureAppServicePublishProfileId { get; set; }
    public string? AzureStaticWebAppName { get; set; }
    public string? AzureStaticWebAppUrl { get; set; }
    public string? AzureStaticWebAppSku { get; set; }
    public Guid? AzureStaticWebAppDeploymentTokenId { get; set; }
    public string? ZensaVexCloudMachineId { get; set; }
    public string? ZensaVexCloudFirewallId { get; set; }
    /// <summary>
    /// Unlike the nullable fields around them, the SSH key id and both secret ids are non-nullable,
    /// so when unset they hold 0 and Guid.Empty.
    /// </summary>
    public long ZensaVexCloudSshKeyId { get; set; }
    public Guid ZensaVexCloudSshKeyFingerprintSecretId { get; set; }
    public Guid ZensaVexCloudSshPrivateKeySecretId { get; set; }
    public string? ZensaVexCloudSizeSlug { get; set; }
    public string? ZensaVexCloudRegion { get; set; }
    public string? ZensaVexCloudMachineIpV4 { get; set; }
    public string? ZensaVexCloudDomainName { get; set; }
    public string? PrimaryCustomDomain { get; set; }
    /// <summary>
    /// The DNS check is a plain bool, so it reads false when it was never set.
    /// </summary>
    public bool PrimaryCustomDomainDnsVerified { get; set; }
}
