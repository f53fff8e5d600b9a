/*
 * Decides which remote providers an environment's deletion touches and checks that the user's
 * credentials for each still work. Supabase is required when the environment has a project ref,
 * and Azure when the project deploys to Azure App Service and the environment names at least one
 * Azure resource. RunAsync runs the Supabase check and then the Azure check, one after the other,
 * with a single localizer shared by both. Each check returns null on success or one localized
 * blocker, and CanDelete is true only when no blocker was collected.
 */
using App.Local.Accessors;
using App.Local.Models;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Engines.EnvironmentProvisioning;

/// <summary>
/// Checks that every authentication channel required to delete an environment's infrastructure is
/// reachable before the deletion goes ahead.
/// </summary>
public sealed class EnvironmentDeletePreflightEngine
{
    /// <summary>
    /// Bounds only the Supabase organization-access call; the Azure probe receives the caller's
    /// token unchanged, so any time limit there is up to the probe.
    /// </summary>
    private static readonly TimeSpan ProviderCheckTimeout = TimeSpan.FromSeconds(20);

    private readonly LocalizerFactory _localizerFactory;
    private readonly ISupabasePatStore _patStore;
    private readonly LocalSupabaseApiAccessor _supabaseApiAccessor;
    private readonly IAzureDeleteCredentialProbe _azureProbe;

    public EnvironmentDeletePreflightEngine(
        LocalizerFactory localizerFactory,
        ISupabasePatStore patStore,
        LocalSupabaseApiAccessor supabaseApiAccessor,
        IAzureDeleteCredentialProbe azureProbe)
    {
        _localizerFactory = localizerFactory;
        _patStore = patStore;
        _supabaseApiAccessor = supabaseApiAccessor;
        _azureProbe = azureProbe;
    }

    /// <summary>
    /// True when the environment has Supabase project infrastructure to delete, i.e. a linked
    /// project ref.
    /// </summary>
    public static bool RequiresSupabase(ProjectEnvironmentDto environment) =>
        !string.IsNullOrWhiteSpace(environment.SupabaseProjectRef);

    /// <summary>
    /// True when the project's azure linkage shows there is true Azure infrastructure this
    /// environment manages: an Azure-hosted project whose environment carries at least one
    /// webapp/app/plan resource name.
    /// </summary>
    public static bool RequiresAzure(ProjectFullDto project, ProjectEnvironmentDto environment) =>
        project.DeploymentProvider.GetValueOrDefault() == DeploymentProviderType.AzureAppService &&
        (!string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName) ||
         !string.IsNullOrWhiteSpace(environment.AzureAppServiceName) ||
         !string.IsNullOrWhiteSpace(environment.AzureAppServicePlanName));

    /// <summary>
    /// Probes every required provider channel. Blockers accumulate so a partially broken setup
    /// surfaces all repairs at once.
    /// </summary>
    public async Task<DeleteEnvironmentPreflightResultDto> RunAsync(
        Guid userId,
        ProjectProvisioningInfoDto provInfo,
        ProjectFullDto project,
        ProjectEnvironmentDto environment,
        CancellationToken cancellationToken = default)
    {
        // Created once per run and passed into both checks, so every blocker message is formatted
        // through the same localizer instance.
        var t = await _localizerFactory.CreateAsync();
        var result = new DeleteEnvironmentPreflightResultDto
        {
            SupabaseRequired = RequiresSupabase(environment),
            AzureRequired = RequiresAzure(project, environment)
        };

        // Local environments with neither remote link have nothing to authenticate for deletion.
        if (result.SupabaseRequired)
        {
            // Supabase is checked first, so when both providers fail the Supabase blocker comes
            // before the Azure one in the list.
            var supabaseBlocker = await CheckSupabaseAsync(t, userId, provInfo, environment, cancellationToken);
            if (supabaseBlocker is not null) result.Blockers.Add(supabaseBlocker);
        }

        // Runs whether or not the Supabase check produced a blocker.
        if (result.AzureRequired)
        {
            var azureBlocker = await CheckAzureAsync(t, userId, provInfo, environment, cancellationToken);
            if (azureBlocker is not null) result.Blockers.Add(azureBlocker);
        }

        // Derived only from the collected blockers: for example, one Supabase blocker and none
        // from Azure gives a count of 1 and CanDelete false.
        result.CanDelete = result.Blockers.Count == 0;
        return result;
    }

    private async Task<DeleteEnvironmentBlockerDto?> CheckSupabaseAsync(
        ILocalizer t,
        Guid userId,
        ProjectProvisioningInfoDto provInfo,
        ProjectEnvironmentDto environment,
        CancellationToken cancellationToken)
    {
        var environmentName = environment.Name;
        // Display name for messages falls back to the ref when the name is blank: a blank name
        // with ref "abc" shows "abc".
        var supabaseProject = string.IsNullOrWhiteSpace(environment.SupabaseProjectName)
            ? environment.SupabaseProjectRef
            : environment.SupabaseProjectName;
        var organizationId = provInfo.SupabaseOrganizationId ?? string.Empty;

        // A missing organization id stops the check before any token lookup or network call, and
        // yields a blocker with reason Unknown. The message embeds the workspace-missing text with
        // trailing periods removed, and the untrimmed text goes into Detail.
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            var detail = t.T(LocalStringKey.Project_WorkspaceMissingSupabaseOrAzureConnections);
            return Blocker(
                EnvironmentCredentialProvider.Supabase,
                DeleteEnvironmentBlockerReason.Unknown,
                string.Format(t.T(LocalStringKey.DeletePreflight_SupabaseCheckFailed), environmentName, TrimEnd(detail)),
                detail);
        }

        // Looks up the stored token for this user; a missing record or a blank token gives
        // PatMissing with no detail.
        var pat = _patStore.GetSupabaseToken(userId)?.Pat;
        if (string.IsNullOrWhiteSpace(pat))
        {
            return Blocker(
                EnvironmentCredentialProvider.Supabase,
                DeleteEnvironmentBlockerReason.PatMissing,
                string.Format(t.T(LocalStringKey.DeletePreflight_SupabaseTokenMissing), environmentName, supabaseProject, organizationId));
        }

        SupabaseOrganizationAccessResult access;
        try
        {
            // The linked source fires on either the caller's cancellation or the 20-second timer,
            // and the using disposes it when the block ends.
            using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCancellation.CancelAfter(ProviderCheckTimeout);
            access = await _supabaseApiAccessor.CheckOrganizationAccessAsync(pat, organizationId, timeoutCancellation.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter turns only a cancellation the caller did not request into TimedOut, which
            // the switch below then maps to the timeout message.
            access = new SupabaseOrganizationAccessResult { Status = SupabaseOrganizationAccessStatus.TimedOut };
        }
        catch (Exception ex)
        {
            // Any exception reaching this handler ends the check with an Unknown blocker whose
            // detail is the raw exception message.
            return Blocker(
                EnvironmentCredentialProvider.Supabase,
                DeleteEnvironmentBlockerReason.Unknown,
                string.Format(t.T(LocalStringKey.DeletePreflight_SupabaseCheckFailed), environmentName, TrimEnd(ex.Message)),
                ex.Message);
        }

        // Only HasAccess passes. Missing access and a rejected token map to their own reasons, and
        // every other status, TimedOut included, becomes Unknown.
        switch (access.Status)
        {
            case SupabaseOrganizationAccessStatus.HasAccess:
                return null;
            case SupabaseOrganizationAccessStatus.MissingAccess:
                return Blocker(
                    EnvironmentCredentialProvider.Supabase,
                    DeleteEnvironmentBlockerReason.MissingOrganizationAccess,
                    string.Format(t.T(LocalStringKey.DeletePreflight_SupabaseOrganizationAccessMissing), environmentName, supabaseProject, organizationId));
            case SupabaseOrganizationAccessStatus.AuthenticationRequired:
                return Blocker(
                    EnvironmentCredentialProvider.Supabase,
                    DeleteEnvironmentBlockerReason.PatRejected,
                    string.Format(t.T(LocalStringKey.DeletePreflight_SupabaseTokenRejected), environmentName, supabaseProject, organizationId));
            default:
                // Detail precedence: the localized timeout text, then the status name with its
                // HTTP code, then the bare status name. For example, an unhandled status with code
                // 503 gives "<status> (HTTP 503)".
                var detail = access.Status == SupabaseOrganizationAccessStatus.TimedOut
                    ? t.T(LocalStringKey.Project_SupabasePatValidationTimedOut)
                    : access.HttpStatusCode.HasValue
                        ? $"{access.Status} (HTTP {access.HttpStatusCode.Value})"
                        : access.Status.ToString();
                return Blocker(
                    EnvironmentCredentialProvider.Supabase,
                    DeleteEnvironmentBlockerReason.Unknown,
                    string.Format(t.T(LocalStringKey.DeletePreflight_SupabaseCheckFailed), environmentName, TrimEnd(detail)),
                    detail);
        }
    }

    private async Task<DeleteEnvironmentBlockerDto?> CheckAzureAsync(
        ILocalizer t,
        Guid userId,
        ProjectProvisioningInfoDto provInfo,
        ProjectEnvironmentDto environment,
        CancellationToken cancellationToken)
    {
        var environmentName = environment.Name;
        // Missing subscription or tenant ids are passed to the probe as empty strings. This method
        // does no validation of its own; a missing tenant is only reported when the probe returns
        // TenantMissing.
        var subscriptionId = provInfo.AzureSubscriptionId ?? string.Empty;
        var tenantId = provInfo.AzureTenantId ?? string.Empty;

        AzureDeleteCredentialProbeResult probe;
        try
        {
            probe = await _azureProbe.ProbeAsync(userId, tenantId, subscriptionId, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any exception from the probe is converted into a Failed result, so it falls through
            // to the default branch and is reported as AzureCheckFailed with the exception
            // message.
            probe = new AzureDeleteCredentialProbeResult
            {
                Status = AzureDeleteCredentialStatus.Failed,
                Detail = ex.Message
            };
        }

        // Only Ok passes. RefreshRejected and PermissionMissing are the cases that carry the
        // probe's detail into both the message and Detail; TenantMissing and RefreshTokenMissing
        // carry none.
        switch (probe.Status)
        {
            case AzureDeleteCredentialStatus.Ok:
                return null;
            case AzureDeleteCredentialStatus.TenantMissing:
                return Blocker(
                    EnvironmentCredentialProvider.Azure,
                    DeleteEnvironmentBlockerReason.AzureTenantMissing,
                    string.Format(t.T(LocalStringKey.DeletePreflight_AzureTenantMissing), environmentName, subscriptionId));
            case AzureDeleteCredentialStatus.RefreshTokenMissing:
                return Blocker(
                    EnvironmentCredentialProvider.Azure,
                    DeleteEnvironmentBlockerReason.AzureRefreshTokenMissing,
                    string.Format(t.T(LocalStringKey.DeletePreflight_AzureSignInMissing), environmentName, subscriptionId, tenantId));
            case AzureDeleteCredentialStatus.RefreshRejected:
                return Blocker(
                    EnvironmentCredentialProvider.Azure,
                    DeleteEnvironmentBlockerReason.AzureAuthenticationRejected,
                    string.Format(t.T(LocalStringKey.DeletePreflight_AzureSignInRejected), environmentName, subscriptionId, tenantId, TrimEnd(probe.Detail)),
                    probe.Detail);
            case AzureDeleteCredentialStatus.PermissionMissing:
                return Blocker(
                    EnvironmentCredentialProvider.Azure,
                    DeleteEnvironmentBlockerReason.AzurePermissionDenied,
                    string.Format(t.T(LocalStringKey.DeletePreflight_AzureSubscriptionPermissionMissing), environmentName, subscriptionId, TrimEnd(probe.Detail)),
                    probe.Detail);
            default:
                // TimedOut uses the localized timeout text. Otherwise the probe's detail is used,
                // or the status name when the detail is null.
                var detail = probe.Status == AzureDeleteCredentialStatus.TimedOut
                    ? t.T(LocalStringKey.Project_AzureAuthTimedOut)
                    : probe.Detail ?? probe.Status.ToString();
                return Blocker(
                    EnvironmentCredentialProvider.Azure,
                    DeleteEnvironmentBlockerReason.AzureCheckFailed,
                    string.Format(t.T(LocalStringKey.DeletePreflight_AzureCheckFailed), environmentName, TrimEnd(detail)),
                    detail);
        }
    }

    /// <summary>
    /// Strips trailing whitespace and then every trailing period, so the value can sit inside a
    /// template sentence. "Token expired.. " becomes "Token expired" and null becomes empty.
    /// Whitespace before a removed period stays: "a . " becomes "a ".
    /// </summary>
    private static string TrimEnd(string? detail)
    {
        var trimmed = (detail ?? string.Empty).TrimEnd().TrimEnd('.');
        return trimmed;
    }

    /// <summary>
    /// Builds a blocker holding the formatted message and, separately, the raw untrimmed detail,
    /// which defaults to null when a case has none.
    /// </summary>
    private static DeleteEnvironmentBlockerDto Blocker(
        EnvironmentCredentialProvider provider,
        DeleteEnvironmentBlockerReason reason,
        string message,
        string? detail = null) =>
        new()
        {
            Provider = provider,
            Reason = reason,
            Message = message,
            Detail = detail
        };
}
