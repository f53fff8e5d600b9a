using App.Local.Accessors;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.Versions;
using App.ServiceInvoker;
using Serilog;
using System.Text.Json;

namespace App.Local.Engines;

/// <summary>
/// Wraps the Supabase management calls for a user's projects; every call is authorised with the
/// personal access token stored for that user on this device.
/// </summary>
public class SupabaseEngine
{
    private readonly LocalSupabaseApiAccessor _supabaseAccessor;
    private readonly CloudServiceAccessor _cloudAccessor;
    private readonly LocalizerFactory _localizerFactory;
    private readonly Func<string, Contracts.Dto.SupabasePatDto?> _getSupabaseToken;

    public SupabaseEngine(
        LocalSupabaseApiAccessor supabaseAccessor,
        CloudServiceAccessor cloudAccessor,
        LocalizerFactory localizerFactory,
        Func<string, Contracts.Dto.SupabasePatDto?>? getSupabaseToken = null)
    {
        _supabaseAccessor = supabaseAccessor;
        _cloudAccessor = cloudAccessor;
        _localizerFactory = localizerFactory;
        // Only TryEnsureSupabaseSecretKeyAsync and TryAddMissingEnvironmentKeysAsync go through
        // this delegate, so only they pick up a substituted token source; the other methods read
        // SecureLocalStorage directly.
        _getSupabaseToken = getSupabaseToken ?? SecureLocalStorage.GetSupabaseToken;
    }

    /// <summary>
    /// Validate if a Personal Access Token is valid by attempting to list organizations
    /// </summary>
    /// <param name="pat">Personal Access Token to validate</param>
    /// <returns>True if PAT is valid, false otherwise</returns>
    public async Task<bool> IsPatValidAsync(string pat)
    {
        return await _supabaseAccessor.IsPatValidAsync(pat);
    }

    /// <summary>
    /// Create a new Supabase project
    /// </summary>
    public async Task<Contracts.Dto.SupabaseProjectDto> CreateProjectAsync(CreateSupabaseProjectArgs args)
    {
        var t = await _localizerFactory.CreateAsync();
        
        // Retrieve Supabase PAT for this user from secure storage
        var tokens = SecureLocalStorage.GetSupabaseToken(args.UserId.ToString())!;

        // The environment name is appended to the project name, so project "shop" in environment
        // "prod" is created as "shop-prod".
        var createRes = await _supabaseAccessor.CreateProjectAsync(
            projectName: args.ProjectName + "-" + args.Environment,
            databasePassword: args.DatabasePassword,
            organizationSlug: args.OrganizationId,
            region: args.Region,
            userToken: tokens.Pat
        );

        // Nothing is waited on or read until creation has succeeded, so a failed create never
        // leaves a half-filled result.
        if (!createRes.Success)
        {
            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Supabase_ProjectCreationFailed), createRes.ErrorMessage));
        }

        // Wait for the project to become ACTIVE_HEALTHY before we read API keys — a project
        // that's still coming up rejects key retrieval. Errors if it doesn't become healthy.
        await _supabaseAccessor.WaitForProjectToBeReady(createRes.ProjectId, tokens.Pat);

        // Also read its database host now. We pull it alongside the keys into this
        // in-memory result (not persisted to any config row), so the environment's
        // Database Host field is already filled in when the caller saves the environment.
        var host = await _supabaseAccessor.GetDatabaseHostAsync(createRes.ProjectId, tokens.Pat);

        // Retrieve API keys for the newly created project.
        var keys = await _supabaseAccessor.GetApiKeysAsync(createRes.ProjectId, tokens.Pat, ensurePublishableKey: false);

        return new Contracts.Dto.SupabaseProjectDto
        {
            ProjectRef = createRes.ProjectId,
            ProjectName = createRes.ProjectName,
            Host = host,
            PublishableKey = keys.PublishableKey,
            SecretKey = keys.SecretKey,
            AnonKey = keys.AnonKey,
            ServiceRoleKey = keys.ServiceRoleKey,
            JwtKey = keys.JwtKey
        };
    }

    /// <summary>
    /// Delete a Supabase project
    /// </summary>
    public async Task<Contracts.Dto.DeleteProjectResponseDto> DeleteProjectAsync(DeleteSupabaseProjectArgs args)
    {
        var t = await _localizerFactory.CreateAsync();
        
        // Retrieve Supabase PAT for this user from secure storage
        var tokens = SecureLocalStorage.GetSupabaseToken(args.UserId.ToString())!;

        // The raw response body is parsed here, so a body that is empty or "null" surfaces as the
        // localized parse error instead of a null result.
        var responseContent = await _supabaseAccessor.DeleteProjectAsync(args.ProjectRef, tokens.Pat);

        // Parse Supabase response
        var deleteRes = JsonSerializer.Deserialize<Contracts.Dto.DeleteProjectResponseDto>(responseContent);
        if (deleteRes == null)
        {
            throw new InvalidOperationException(t.T(LocalStringKey.Supabase_ParseDeleteResponseFailed));
        }

        return deleteRes;
    }

    /// <summary>
    /// Configure Supabase authentication URLs (Site URL and Redirect URLs)
    /// </summary>
    public async Task ConfigureAuthUrlsAsync(UpdateSupabaseAuthArgs args)
    {
        // Retrieve Supabase PAT for this user from secure storage
        var tokens = SecureLocalStorage.GetSupabaseToken(args.UserId.ToString())!;
        await _supabaseAccessor.ConfigureAuthUrlsAsync(
            args.ProjectRef,
            args.SiteUrl,
            args.RedirectUrls,
            tokens.Pat);
    }

    /// <summary>
    /// Get API keys for a Supabase project
    /// </summary>
    public async Task<Contracts.Dto.SupabaseKeysDto> GetSupabaseKeysAsync(
        string userId,
        string projectRef,
        bool ensurePublishableKey = false)
    {
        // Get Supabase tokens from secure storage
        var tokens = SecureLocalStorage.GetSupabaseToken(userId);
        // A missing token becomes a user-facing message rather than a null dereference, unlike the
        // other methods, which assume the token exists.
        var pat = tokens?.Pat ?? throw new UserFacingException("Reconnect Supabase to finish environment setup.");

        return await _supabaseAccessor.GetApiKeysAsync(projectRef, pat, ensurePublishableKey);
    }

    /// <summary>
    /// Get a privileged Supabase secret key and surface failures in local logs
    /// without failing the caller's primary operation.
    /// </summary>
    public async Task<string?> TryEnsureSupabaseSecretKeyAsync(
        string userId,
        string projectRef)
    {
        // Every failure, including a throwing token lookup, is logged and turned into null so the
        // caller's main operation carries on.
        try
        {
            var pat = _getSupabaseToken(userId)?.Pat;
            // Whitespace-only tokens count as not connected, so no request is ever made with a
            // blank token.
            if (string.IsNullOrWhiteSpace(pat))
            {
                Log.Warning(
                    "Automatic Supabase secret key retrieval skipped for {ProjectRef}: Supabase is not connected.",
                    projectRef);
                return null;
            }

            var secretKey = await _supabaseAccessor.EnsureSecretKeyAsync(projectRef, pat);
            Log.Information("Supabase secret key ready for {ProjectRef}.", projectRef);
            return secretKey;
        }
        catch (Exception ex)
        {
            Log.Warning(
                ex,
                "Automatic Supabase secret key retrieval failed for {ProjectRef}.",
                projectRef);
            return null;
        }
    }

    /// <summary>How the pre-publish attempt to fetch missing Supabase keys finished.</summary>
    public enum EnvironmentKeysOutcome
    {
        /// <summary>No environment, no Supabase project, or the keys are already there.</summary>
        NotNeeded,
        /// <summary>Supabase isn't connected (or its connection couldn't be read).</summary>
        NotConnected,
        /// <summary>Supabase couldn't be asked (e.g. the project isn't ready) or returned no keys.</summary>
        SupabaseFailed,
        /// <summary>Supabase returned keys but saving them on the backend failed.</summary>
        SaveFailed,
        /// <summary>Missing keys were found and saved.</summary>
        Added
    }

    /// <summary>
    /// Publish-time safety net: if the chosen environment is (or is about to become) the
    /// project's <c>isLive</c> version and is missing Supabase API keys that the backend
    /// treats as mandatory for a live deployment (publishable and/or secret — both are
    /// required for a normal deploy now that the secret is always run-token-exempt and
    /// the <c>BlockLive</c> code upgrade checks the publishable), try to fetch them from
    /// Supabase and save them on the environment. Covers environments that were stored as
    /// "awaiting Supabase" and never got keys (e.g. they connected Supabase after the fact).
    /// It never throws; it reports why nothing was added so the applier can say why
    /// deployment readiness still needs more.
    /// </summary>
    public async Task<EnvironmentKeysOutcome> TryAddMissingEnvironmentKeysAsync(
        string userId,
        ProjectFullDto project,
        string environmentName)
    {
        // Environment names are matched exactly and case-sensitively; with duplicate names only
        // the first one is considered.
        var environment = project.Environments?.FirstOrDefault(e => e.Name == environmentName);
        if (environment == null || string.IsNullOrWhiteSpace(environment.SupabaseProjectRef))
        {
            // No named environment to work with, or no Supabase project yet to fetch keys from.
            return EnvironmentKeysOutcome.NotNeeded;
        }

        // Only worth fetching when this becomes (or, for a publish, already is) the one live version.
        if (project.UseVersionFlow == true && environment.LifecycleState != EnvironmentLifecycleState.Live)
        {
            return EnvironmentKeysOutcome.NotNeeded;
        }

        // Only rows of type Connection are consulted, so a same-named row of another type still
        // counts as missing.
        bool NeedsValue(string keyName)
        {
            var config = environment.ConfigValues?.FirstOrDefault(
                c => c.Name == keyName && c.Type == ConfigType.Connection);
            return SupabaseApiKeyRows.NeedsValue(
                config != null,
                config?.Value,
                config?.IsSecret == true,
                config?.SecretId);
        }

        // Same predicate as the server-side BlockLive gate, evaluated on our locally known
        // rows (saved keys + secret id). If nothing needed is missing, leave it entirely alone.
        var needsPublishable = NeedsValue("SupabasePublishableKey");
        // Both names come from the same rule, so a key counts as missing exactly when the shared
        // predicate says so, whether it is stored as a plain value or as a secret id.
        var secretKeyUnavailable = NeedsValue("SupabaseSecretKey");
        if (!needsPublishable && !secretKeyUnavailable)
        {
            return EnvironmentKeysOutcome.NotNeeded;
        }

        var projectRef = environment.SupabaseProjectRef;

        // No Supabase PAT on this device means we can't fetch. Say so plainly instead of
        // jargon — this is normal for a collaborator whose Supabase connection is their own.
        string? pat;
        // Reading the stored connection can throw; that is reported as not connected rather than
        // escaping, because this method must never throw.
        try
        {
            pat = _getSupabaseToken(userId)?.Pat;
        }
        catch (Exception ex)
        {
            Log.Warning(ex,
                "Supabase keys for environment {EnvironmentName} ({ProjectRef}) not added before publishing: " +
                "the saved Supabase connection couldn't be read.",
                environmentName, projectRef);
            return EnvironmentKeysOutcome.NotConnected;
        }

        if (string.IsNullOrWhiteSpace(pat))
        {
            Log.Information(
                "Supabase keys for environment {EnvironmentName} ({ProjectRef}) not added before publishing: " +
                "Supabase is not connected.",
                environmentName, projectRef);
            return EnvironmentKeysOutcome.NotConnected;
        }

        string? secretKey = null;
        string? publishableKey = null;
        // One shared try block: if fetching the secret key throws, the publishable key is not
        // requested, but a secret key obtained before a later failure is still kept and saved.
        try
        {
            if (secretKeyUnavailable)
            {
                secretKey = await _supabaseAccessor.EnsureSecretKeyAsync(projectRef, pat);
            }

            if (needsPublishable)
            {
                // Make sure the publishable key exists in Supabase before reading it back.
                var keys = await _supabaseAccessor.GetApiKeysAsync(projectRef, pat, ensurePublishableKey: true);
                publishableKey = keys.PublishableKey;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex,
                "Supabase keys for environment {EnvironmentName} ({ProjectRef}) not all read before publishing.",
                environmentName, projectRef);
        }

        // Partial success continues to the save step; only when neither key was obtained is this
        // treated as a Supabase failure.
        if (string.IsNullOrWhiteSpace(secretKey) && string.IsNullOrWhiteSpace(publishableKey))
        {
            return EnvironmentKeysOutcome.SupabaseFailed;
        }

        try
        {
            // With requireAuth false and returnNullOnUnauthorized true, an unauthorised backend
            // call comes back as null and is handled below as a failed save instead of an
            // exception.
            var result = await _cloudAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "ProjectVersionManager",
                "AddEnvironmentSupabaseKeysAsync",
                (object?)new AddEnvironmentSupabaseKeysRequestDto
                {
                    ProjectId = project.Id,
                    EnvironmentName = environment.Name,
                    // Only known new values are sent; keys the backend already has are left alone.
                    SupabasePublishableKey = string.IsNullOrWhiteSpace(publishableKey) ? null : publishableKey,
                    SupabaseSecretKey = string.IsNullOrWhiteSpace(secretKey) ? null : secretKey
                },
                requireAuth: false,
                returnNullOnUnauthorized: true);

            // A null result (for example unauthorised) and an explicit failure are reported the
            // same way, as SaveFailed.
            if (result is null || !result.Success)
            {
                Log.Warning(
                    "Supabase keys for environment {EnvironmentName} ({ProjectRef}) not saved before publishing: {Message}",
                    environmentName,
                    projectRef,
                    result?.Message);
                return EnvironmentKeysOutcome.SaveFailed;
            }

            Log.Information(
                "Supabase keys for environment {EnvironmentName} ({ProjectRef}) checked before publishing: {Message}",
                environmentName,
                projectRef,
                result.Message);
            return EnvironmentKeysOutcome.Added;
        }
        catch (Exception ex)
        {
            Log.Warning(
                "Supabase keys for environment {EnvironmentName} ({ProjectRef}) not saved before publishing: {Error}",
                environmentName,
                projectRef,
                ex is UserFacingException ? ex.Message : ex.GetType().Name);
            return EnvironmentKeysOutcome.SaveFailed;
        }
    }
}
