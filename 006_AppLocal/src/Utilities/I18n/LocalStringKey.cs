/*
 * Gives every user-facing message of the local app its own key in an int-backed enum. Each member
 * sets its number explicitly, and the numbers are grouped into blocks by feature: 1 and the 100s,
 * 600s, 800s, 900s, 1000s and 1100s, 1200s, 1300s, 1600s and 1700s, 2000s and 2100s. Code
 * elsewhere uses these members as keys for looking up text. The file holds no state and has no
 * call order. The one thing that needs care is the number itself: two members that share a number
 * are the same value.
 */
namespace App.Local.Utilities.I18n;

/// <summary>
/// No member has the value 0, so default(LocalStringKey) and an unset field both hold a number that
/// names no key, and ToString gives "0" for it. Because every value is written out, reordering or
/// regrouping the lines never changes a member's number. Only editing the number after "=" does.
/// </summary>
public enum LocalStringKey
{
    // Common
    Common_SkippedForwardingToCloud = 1,

    // Task services
    Task_TaskNotFoundOrCompleted = 100,
    /// <summary>
    /// The task keys run without gaps from 100 to 114. A new task key can take 115 without clashing
    /// with any other member.
    /// </summary>
    Task_ProjectRepoNotConfigured = 101,
    Task_AssignedToAnotherUser = 102,
    Task_TaskBranchCheckedOutSuccessfully = 103,
    Task_TaskBranchNotSetCannotComplete = 104,
    Task_UserNotAssignedCannotComplete = 105,
    Task_FailedToInstallOrTypecheckFrontend = 106,
    Task_BackendBuildFailed = 107,
    Task_FrontendTypecheckOrBuildFailed = 108,
    Task_CannotCompleteTaskWithReason = 109,
    Task_CompletedButMergeFailedResolveManually = 110,
    Task_CompletedAndMergedSuccessfully = 111,
    Task_ConfigChangeCompletedSuccessfully = 112,
    Task_NoMeaningfulChangesToComplete = 113,
    Task_CodingSessionCouldNotBeStarted = 114,

    // Migration (project migrations)
    Migration_ProjectIdRequired = 600,
    /// <summary>
    /// Migration keys fill 600 to 616 with no gaps. Migration_ProjectIdRequired (600) is a
    /// different value from Common_ProjectIdRequired (900) and Project_ProjectIdRequired (1044), so
    /// comparing any two of them gives false and each can carry its own text.
    /// </summary>
    Migration_ProjectUpToDate = 601,
    Migration_ProjectRecordNotFound = 602,
    Migration_AzureReauthRequired = 603,
    Migration_CompleteMayBePendingPrereqs = 604,
    Migration_VersionNotDefined = 605,
    Migration_ApiClientTemplateMissing = 606,
    Migration_ProjectReadmeTemplateMissing = 607,
    Migration_AppApiProjectNotFoundV6 = 608,
    Migration_AppApiWatchEntriesFailed = 609,
    Migration_DeployYmlTemplateMissing = 610,
    Migration_ViteConfigTemplateMissing = 611,
    Migration_ProjectNeedsNewerStudio = 612,
    Migration_SwitchToUpdatesFailedUnexpectedly = 613,
    Migration_StepFailedWithoutReason = 614,
    Migration_StepTimedOut = 615,
    Migration_StepFailedUnexpectedly = 616,

    // User Auth
    User_AzureOAuthTokenExchangeNotCompleted = 800,
    /// <summary>
    /// The User_ block runs on from 800 through 818 under three headings. The keys under the
    /// secure-storage and user-database headings keep the User_ prefix and simply continue at 813
    /// and 816.
    /// </summary>
    User_AzureCallbackMissingCodeOrState = 801,
    User_AuthorizationStateInvalidOrExpired = 802,
    User_FailedToGenerateAccessTokenForTenant = 803,
    User_AzureAccountConnected = 804,
    User_ExceptionDuringAzureOAuthExchange = 805,
    User_AzureAccessNotEnsured = 806,
    User_MissingUserContext = 807,
    User_NoAzureRefreshTokenReauthRequired = 808,
    User_FailedToMintTenantToken = 809,
    User_AzureAccessEnsuredFromExistingTokens = 810,
    User_NoAzureRefreshTokenForTenantReauthRequired = 811,
    User_AzureTenantAccessEnsuredFromExistingTokens = 812,

    // Project Setup / SecureStorage
    User_SupabaseTokenSavedSuccessfully = 813,
    /// <summary>
    /// This key sits at 814, between the saved (813) and not-found (815) outcomes for the same
    /// token. The numbers follow the order of the outcomes, not the success or failure of each one.
    /// </summary>
    User_FailedToSaveSupabaseToken = 814,
    User_SupabaseTokenNotFoundForUser = 815,

    // User DB
    User_CreatedSuccessfully = 816,
    User_ErrorCreatingUser = 817,
    User_RequiredAzureSubscriptionNotAvailable = 818,

    // Common
    Common_ProjectIdRequired = 900,
    /// <summary>
    /// The second Common group starts at 900 and is kept apart from Common_SkippedForwardingToCloud
    /// (1). The prefix alone does not show where a Common_ key's number lies.
    /// </summary>
    Common_ProjectNotFound = 901,
    Common_ProjectProvisioningInfoNotFound = 902,
    Common_WorkspaceNotFound = 903,
    Common_ProjectNameRequired = 904,

    // Coding file services
    Coding_ConfigUpdated = 920,
    /// <summary>
    /// Coding keys run from 920 to 942 with no gaps. The four GeneratedFile...CannotModify keys
    /// (923 to 926) are separate values, so each kind of generated file can have its own message.
    /// </summary>
    Coding_AuthenticatedUserNotFoundForCommit = 921,
    Coding_ChangesCommittedSuccessfully = 922,
    Coding_GeneratedFileEnumsCannotModify = 923,
    Coding_GeneratedFileDtosCannotModify = 924,
    Coding_GeneratedFileManagersCannotModify = 925,
    Coding_GeneratedFileGenericCannotModify = 926,
    Coding_FileDeletedUpdatedTypescript = 927,
    Coding_InvalidUndoFileRequest = 928,
    Coding_RevertedFileChanges = 929,
    Coding_AllUncommittedChangesReverted = 930,
    Coding_ValidatedDiff = 931,
    Coding_FileUpdatedSuccessfully = 932,
    Coding_FileAlreadyExists = 933,
    Coding_FileAddedSuccessfully = 934,
    Coding_UpdateFileRequiresDiffOrContent = 935,
    Coding_SpecifiedFileDoesNotExist = 936,
    Coding_FileNotFoundVerifyPath = 937,
    Coding_CouldNotFindCsproj = 938,
    Coding_CouldNotFindPackageJson = 939,
    Coding_OperationCancelled = 940,
    Coding_RegeneratedFiles = 941,
    Coding_ConfigSaveUnreachable = 942,

    // File services
    File_SourceFileNotFound = 950,
    /// <summary>
    /// The rename outcomes take 950 to 952: source missing, target already there, and success.
    /// </summary>
    File_TargetFileAlreadyExists = 951,
    File_Renamed = 952,

    // Directory services
    Directory_AlreadyExists = 960,
    /// <summary>
    /// The directory keys run from 960 to 967, and the move outcomes (965 to 967) follow the same
    /// source, target and success pattern as the file rename keys at 950 to 952.
    /// </summary>
    Directory_Added = 961,
    Directory_NotFound = 962,
    Directory_DeleteConfirmationRequired = 963,
    Directory_Deleted = 964,
    Directory_SourceNotFound = 965,
    Directory_TargetAlreadyExists = 966,
    Directory_Moved = 967,

    // Upload services
    Upload_ProjectNameRequired = 980,
    /// <summary>
    /// The upload keys take 980 to 986. The project-name and target-directory checks come first,
    /// and the success key, UploadedFilesToDirectory, is last at 986.
    /// </summary>
    Upload_TargetDirectoryRequired = 981,
    Upload_NoFilesProvided = 982,
    Upload_TargetOutsideProjectRoot = 983,
    Upload_TargetDirectoryNotFound = 984,
    Upload_ConflictsAlreadyExist = 985,
    Upload_UploadedFilesToDirectory = 986,

    // Project services
    Project_PrepareLatestMainCheckedOut = 1000,
    /// <summary>
    /// The project keys from 1000 to 1049 are consecutive, and under this heading every number in
    /// that range is taken. A new key here cannot reuse a free number inside the range.
    /// </summary>
    Project_EnvironmentNotFoundInProject = 1001,
    Project_DatabasePasswordUpdatedForEnvironment = 1002,
    Project_LocalProjectAlreadyExists = 1003,
    Project_GiteaUsernameNotConfigured = 1004,
    Project_ProjectOrRepoAlreadyExistsInWorkspace = 1005,
    Project_RepoCreationFailedTryAgainLater = 1006,
    Project_RepoCreationFailedTryAgain = 1007,
    Project_PushInitialCommitFailed = 1008,
    Project_EnvironmentNotFound = 1009,
    Project_UnknownResourceKey = 1010,
    Project_UnsupportedSkuTransition = 1011,
    Project_TierUpdatedInAzure = 1012,
    Project_SupabasePatValidationTimedOut = 1013,
    Project_SupabasePatExpiredOrInvalid = 1014,
    Project_WorkspaceMissingSupabaseOrAzureConnections = 1015,
    Project_AzureAuthTimedOut = 1016,
    Project_AzureAuthRequired = 1017,
    Project_AzureInsufficientPermissionsForSubscription = 1018,
    Project_AzureQuotaCheckFailed = 1019,
    Project_ProjectNotFoundWithError = 1020,
    Project_FailedToEnsureAzureResourceGroup = 1021,
    Project_AzureAuthRequiredToCreateResourceGroup = 1022,
    Project_FailedToInitializeEnvironmentRecord = 1023,
    Project_FailedToCreateSupabaseProject = 1024,
    Project_FailedToCreateSupabaseProjectGeneric = 1025,
    Project_FailedToCreateAzureAppServicePlan = 1026,
    Project_AzureAuthRequiredToCreateAppServicePlan = 1027,
    Project_FailedToCreateAzureStaticWebApp = 1028,
    Project_AzureAuthRequiredToCreateStaticWebApp = 1029,
    Project_FailedToCreateAzureWebApp = 1030,
    Project_AzureAuthRequiredToCreateWebApp = 1031,
    Project_FailedToConfigureSupabaseAuth = 1032,
    Project_FailedToConfigureSupabaseAuthGeneric = 1033,
    Project_FailedToBackfillStaticWebAppToken = 1034,
    Project_FailedToFinalizeAzureAppServiceSettings = 1035,
    Project_FailedToPersistEnvironmentConfig = 1036,
    Project_EnvironmentNotFoundInProjectNamed = 1037,
    Project_FailedToPersistEnvironmentRemoval = 1038,
    Project_EnvironmentDeletionEncounteredError = 1039,
    Project_ProjectAlreadyDeleted = 1040,
    Project_ProjectDeleted = 1041,
    Project_CloudDeletionEncounteredError = 1042,
    Project_CustomDomainFailedToConfigureSupabaseAuth = 1043,
    /// <summary>
    /// Project_ProjectIdRequired (1044) and Common_ProjectIdRequired (900) are distinct values, so
    /// a caller that checks for one key will not match the other.
    /// </summary>
    Project_ProjectIdRequired = 1044,
    Project_EnvironmentNameRequired = 1045,
    /// <summary>
    /// This member uses an Environments_CustomDomain_ prefix but holds 1046 inside the Project
    /// range. Grouping by prefix and grouping by number do not agree here.
    /// </summary>
    Environments_CustomDomain_DomainRequired = 1046,
    Project_EnvironmentNotFoundOnProject = 1047,
    /// <summary>
    /// Supabase_ProjectMissing holds 1048, which is far from the Supabase_ block at 1630 to 1640. A
    /// range check on numbers would count it as a project key.
    /// </summary>
    Supabase_ProjectMissing = 1048,
    Project_FailedToCreateProject = 1049,

    // Project creation retries
    Project_RepositoryNotAvailableAfterCreation = 1050,
    /// <summary>
    /// The project-creation retry keys continue the Project range at 1050 to 1054. The setup-step
    /// keys then jump to 1098, and no member here takes 1055 to 1097.
    /// </summary>
    Project_RepositoryCleanupFailedAfterAvailabilityCheck = 1051,
    Project_SupabaseOrganizationAccessRequired = 1052,
    Project_SupabaseOrganizationAccessCheckFailed = 1053,
    Project_SupabaseOperationForbidden = 1054,

    // Project setup steps
    Project_StepPreflightChecks = 1098,
    /// <summary>
    /// The setup-step keys start at 1098 and 1099, just below 1100. The steps listed here fill 1098
    /// to 1109, and the deployment keys below use 1110 to 1126.
    /// </summary>
    Project_StepEnsuringAzureResourceGroup = 1099,
    Project_StepCreatingSupabaseProject = 1100,
    Project_StepCreatingAzureAppServicePlan = 1101,
    Project_StepCreatingAzureStaticWebApp = 1102,
    Project_StepCreatingAzureWebApp = 1103,
    Project_StepEnvironmentDeletionComplete = 1104,
    Project_StepConfiguringSupabaseAuthUrls = 1105,
    Project_StepPersistEnvironmentConfig = 1106,
    Project_StepStartingDeployment = 1107,
    Project_StepBuildingDesktopArtifact = 1108,
    Project_StepProvisioningZensaVexCloudEnvironment = 1109,

    // Deployment
    Project_StepDeployingEnvironment = 1114,
    /// <summary>
    /// The deployment lines are not in number order: 1114 comes before 1113, and 1117 comes before
    /// 1115. Enum.GetValues returns values sorted by number, so it would list 1110 to 1126 in
    /// ascending order, whatever order the lines are written in.
    /// </summary>
    Project_StepDestroyingZensaVexCloudResources = 1113,
    Project_FailedToStartDeployment = 1110,
    Project_FailedToBuildDesktopArtifact = 1111,
    Project_FailedToCreateEnvironment = 1112,
    Project_EnvironmentNameInvalid = 1117,
    Project_EnvironmentLimitReached = 1118,
    Project_DeploymentTimedOut = 1115,
    Project_DeploymentStatusUnknown = 1116,
    /// <summary>
    /// 1124 sits between 1116 and 1119. Every number from 1110 to 1126 is used exactly once in this
    /// block, so the next free deployment number is 1127.
    /// </summary>
    Project_DeploymentStatusCheckFailed = 1124,
    Project_StepWaitingForBuildMachine = 1119,
    Project_DeploymentStillQueued = 1120,
    Project_DeploymentStillRunning = 1121,
    Project_SetupNeedsRecoveryToRetry = 1122,
    Project_FailedToFinishSupabaseProjectSetup = 1123,
    Project_EnvironmentAzureNameTaken = 1125,
    /// <summary>
    /// At 1126, this is the highest number in the deployment block.
    /// </summary>
    Project_DeploymentStartConnectionLost = 1126,
    // The names the deployment wait reads for the two ends of its budget.
    Project_DeploymentQueueTimeout = Project_DeploymentStillQueued,
    /// <summary>
    /// Project_DeploymentTimeout takes 1121 from Project_DeploymentStillRunning in the same way.
    /// Text looked up under either name comes from one key value, so the two cannot show different
    /// messages if the lookup goes by number.
    /// </summary>
    Project_DeploymentTimeout = Project_DeploymentStillRunning,

    // Process and merge
    Process_NoFreePortsFound = 1200,
    /// <summary>
    /// The merge keys jump to 1210 and 1211, which leaves 1201 to 1209 empty after
    /// Process_NoFreePortsFound (1200).
    /// </summary>
    Merge_ChoiceRequired = 1210,
    Merge_UnsupportedChoice = 1211,

    // Saga
    Saga_FatalErrorDuringProvisioning = 1220,
    /// <summary>
    /// The saga keys from 1220 to 1226 follow a rollback in order: a fatal or encountered error,
    /// then per-step rolling back, failed and succeeded, then the final state, which is either all
    /// rolled back or finished with errors.
    /// </summary>
    Saga_ErrorEncounteredRollingBack = 1221,
    Saga_RollingBackStep = 1222,
    Saga_RollbackFailedForStep = 1223,
    Saga_RollbackSucceededForStep = 1224,
    Saga_AllChangesRolledBack = 1225,
    Saga_RollbackFinishedWithErrors = 1226,

    // Startup
    Startup_NoUrlConfigured = 1230,

    // Azure ResourceProvider
    Azure_ProviderRegistrationTimedOut = 1300,
    /// <summary>
    /// Azure keys run from 1300 to 1318 under this heading. The ARM heading below continues at 1319
    /// without a gap.
    /// </summary>
    Azure_OAuthCallbackMissingCode = 1301,
    Azure_OAuthConfigMissing = 1302,
    Azure_OAuthTokenExchangeTimedOut = 1303,
    Azure_OAuthError = 1304,
    Azure_OAuthExchangeException = 1305,
    Azure_TenantIdRequired = 1306,
    Azure_RefreshTokenNotFoundReauthRequired = 1307,
    Azure_OAuthRefreshTimedOut = 1308,
    Azure_OAuthRefreshError = 1309,
    Azure_AccessTokenMissing = 1310,
    Azure_GenerateAccessTokenException = 1311,
    Azure_SubscriptionIdRequired = 1312,
    Azure_AccessTokenRequired = 1313,
    Azure_PermissionsEndpointTimedOut = 1314,
    Azure_PermissionsEvaluationFailed = 1315,
    Azure_PermissionsResponseUnexpected = 1316,
    Azure_CreateLinuxAppServicePlanFailed = 1317,
    Azure_UnknownAppServicePlanBucket = 1318,

    // Azure ARM resources (generic)
    Azure_ResourceGroupNotFoundInSubscription = 1319,
    Azure_AppServiceNotFoundInResourceGroup = 1320,
    Azure_SlotNotFoundOnAppService = 1321,
    Azure_MintAccessTokenFailed = 1322,
    Azure_MissingSubscriptionWritePermissions = 1323,
    Azure_CheckPermissionsException = 1324,
    Azure_AccessTokenRequiredForTenantDiscovery = 1325,
    Azure_TenantDiscoveryTimedOut = 1326,
    Azure_ListTenantsFailed = 1327,
    Azure_StaticWebAppNotFound = 1328,
    Azure_UnexpectedResourceType = 1329,
    Azure_CreateStaticWebAppWithSupportedSkusFailed = 1330,

    // Project deletion readiness
    DeletePreflight_SupabaseTokenMissing = 1600,
    /// <summary>
    /// From 1600 on, every number up to 1791 is taken exactly once, across many headings. For
    /// example, 1700 is AzureResource_FailedToRetrieveAppServiceInfo, so a new Git key cannot
    /// simply take the number after Git_InvalidRepositoryPath (1699).
    /// </summary>
    DeletePreflight_SupabaseTokenRejected = 1601,
    DeletePreflight_SupabaseOrganizationAccessMissing = 1602,
    DeletePreflight_SupabaseCheckFailed = 1603,
    DeletePreflight_AzureTenantMissing = 1604,
    DeletePreflight_AzureSignInMissing = 1605,
    DeletePreflight_AzureSignInRejected = 1606,
    DeletePreflight_AzureSubscriptionPermissionMissing = 1607,
    DeletePreflight_AzureCheckFailed = 1608,

    /// <summary>
    /// The three Cloud_ keys continue straight after the delete-preflight keys at 1609 to 1611,
    /// without a heading of their own.
    /// </summary>
    Cloud_AuthTokenNotAvailable = 1609,
    Cloud_InvokeFailed = 1610,
    Cloud_ResponseParseFailed = 1611,

    // .NET Backend
    Dotnet_BackendDirectoryNotFound = 1612,
    /// <summary>
    /// The .NET backend keys take 1612 to 1621 and lead directly into the file-system keys at 1622.
    /// </summary>
    Dotnet_RestoreFailed = 1613,
    Dotnet_BuildFailedSeeOutput = 1614,
    Dotnet_DevCertTrustFailed = 1615,
    Dotnet_DevCertToolNotFound = 1616,
    Dotnet_ToolsDotnetRunFailed = 1617,
    Dotnet_LaunchSettingsNotFound = 1618,
    Dotnet_LaunchSettingsInvalidJson = 1619,
    Dotnet_LaunchSettingsMissingProfiles = 1620,
    Dotnet_ToolsDotnetHostNotFoundAtPath = 1621,

    // File System
    FileSystem_FilePathRequired = 1622,
    /// <summary>
    /// These keys cover range checks on a line span: the start and end must each be at least 1, the
    /// end must not be less than the start, and the start must not lie past the file's end.
    /// </summary>
    FileSystem_FileNotFound = 1623,
    FileSystem_StartLineMustBeAtLeastOne = 1624,
    FileSystem_EndLineMustBeAtLeastOne = 1625,
    FileSystem_EndLineMustBeGteStart = 1626,
    FileSystem_StartLineBeyondEnd = 1627,
    FileSystem_ContentCannotBeNull = 1628,
    FileSystem_SourceDirectoryNotFound = 1629,

    // Supabase
    Supabase_ProjectInitFailedWithStatus = 1630,
    /// <summary>
    /// The Supabase_ keys here take 1630 to 1640. The Supabase_ProjectMissing key at 1048 is not
    /// part of this range.
    /// </summary>
    Supabase_ProjectReadyTimedOut = 1631,
    Supabase_ParseDbHostFailed = 1632,
    Supabase_CreateProjectFailed = 1633,
    Supabase_ApiKeysEmptyAfterRetries = 1634,
    Supabase_ApiKeysFailedAfterRetries = 1635,
    Supabase_ApiKeysUnexpectedNoResult = 1636,
    Supabase_ListOrganizationsFailed = 1637,
    Supabase_ApiCallFailed = 1638,
    Supabase_ProjectCreationFailed = 1639,
    Supabase_ParseDeleteResponseFailed = 1640,

    // Node.js / Frontend
    Node_BackendBaseUrlRequired = 1641,
    /// <summary>
    /// Node keys fill 1641 to 1657. The node_modules checks come in pairs: a missing or stale-file
    /// key for package-lock and package.json each, followed by DependenciesUpToDate at 1657.
    /// </summary>
    Node_NpmInstallFailedDetailed = 1642,
    Node_FrontendDirectoryNotFound = 1643,
    Node_NpmInstallFailedReason = 1644,
    Node_TypecheckFailedSeeOutput = 1645,
    Node_NodeParentDirectoryNotFound = 1646,
    Node_NoVersionedNodeDirectoryFound = 1647,
    Node_NodeExecutableNotFound = 1648,
    Node_NpmExecutableNotFound = 1649,
    Node_NodeModulesMissing = 1650,
    Node_NodeModulesEmpty = 1651,
    Node_NodeModulesIncomplete = 1652,
    Node_PackageLockNewerThanNodeModules = 1653,
    Node_PackageLockNotFound = 1654,
    Node_PackageJsonNewerThanNodeModules = 1655,
    Node_PackageJsonNotFound = 1656,
    Node_DependenciesUpToDate = 1657,

    // Secure Storage
    SecureStorage_PlatformNotSupported = 1658,
    SecureStorage_UserIdRequired = 1659,
    SecureStorage_KeyRequired = 1660,

    // Git Helper
    Git_RebaseInProgressCannotContinueOperation = 1661,
    /// <summary>
    /// The first Git_ range is 1661 to 1699, and the later Git_ keys restart at 2100. Any code that
    /// treats Git keys as one numeric range has to cover both.
    /// </summary>
    Git_MergeConflictsMustBeResolved = 1662,
    Git_FailureCodeWithDetails = 1663,
    Git_BranchNotFoundAfterAbort = 1664,
    Git_UnresolvedConflictsReturnToTask = 1665,
    Git_CheckedOutLatestMain = 1666,
    Git_RebaseInProgressCompleteOrAbort = 1667,
    Git_InProgressMergeResolveFirst = 1668,
    Git_ConflictingUpdatesResolveThenRetry = 1669,
    Git_RepoPathRequired = 1670,
    Git_BranchNameRequired = 1671,
    Git_ConflictsMustBeResolvedBeforeSave = 1672,
    Git_ConflictMarkersFoundResolveBeforeSave = 1673,
    Git_NoChangesToCommit = 1674,
    Git_ChangesCommittedAndPushed = 1675,
    Git_MergeTargetRequired = 1676,
    Git_MergeInProgressResolveThenRetry = 1677,
    Git_ConflictsFoundSyncingMainResolveThenRetry = 1678,
    Git_BranchSyncedWithMain = 1679,
    Git_RemoteBranchMainNotFound = 1680,
    Git_NoMergeInProgress = 1681,
    Git_RepoNotOnExpectedBranch = 1682,
    Git_RepositoryWorkingDirectoryMissing = 1683,
    Git_ConflictMarkersStillPresentResolveBeforeContinuing = 1684,
    Git_ConflictsRemainAfterApplyingResolutions = 1685,
    Git_RemoteOriginNotFound = 1686,
    Git_ConflictsResolvedAndPushed = 1687,
    Git_MergeAlreadyComplete = 1688,
    Git_CannotCreateBranchMainNotFound = 1689,
    Git_FailedToCreateRemoteBranch = 1690,
    Git_BranchNotFound = 1691,
    Git_RemoteBranchNotFound = 1692,
    Git_DestinationPathNotEmpty = 1693,
    Git_RemoteNotFound = 1694,
    Git_FailedToStartGitProcess = 1695,
    Git_GitCommandFailed = 1696,
    Git_RemoteOriginBranchNotFound = 1697,
    Git_CommitNotFoundInRepository = 1698,
    Git_InvalidRepositoryPath = 1699,

    // AzureResourceService
    AzureResource_FailedToRetrieveAppServiceInfo = 1700,

    // Configuration
    Config_UnsupportedType = 1701,

    // Cloud resource cleanup
    Cleanup_DeleteAzureStaticWebAppStep = 1702,
    /// <summary>
    /// The cleanup keys mostly come as step and failure pairs (1702/1703, 1704/1705, 1706/1707,
    /// 1711/1712). Cleanup_SupabaseProjectBlacklisted at 1709 sits between the Supabase step (1708)
    /// and its failure (1710), which moves that pair off the even and odd pattern.
    /// </summary>
    Cleanup_DeleteAzureStaticWebAppFailed = 1703,
    Cleanup_DeleteAzureWebAppStep = 1704,
    Cleanup_DeleteAzureWebAppFailed = 1705,
    Cleanup_DeleteAzureAppServicePlanStep = 1706,
    Cleanup_DeleteAzureAppServicePlanFailed = 1707,
    Cleanup_DeleteSupabaseProjectStep = 1708,
    Cleanup_SupabaseProjectBlacklisted = 1709,
    Cleanup_DeleteSupabaseProjectFailed = 1710,
    Cleanup_DeleteAzureResourceGroupStep = 1711,
    Cleanup_DeleteAzureResourceGroupFailed = 1712,

    // NuGet and NPM tools
    Package_InvalidCsprojMissingRoot = 1713,
    /// <summary>
    /// Package keys take 1713 to 1724: NuGet outcomes at 1713 to 1716, then npm outcomes at 1717 to
    /// 1724.
    /// </summary>
    Package_NugetAlreadyInstalledNoChanges = 1714,
    Package_NugetAddedOrUpdated = 1715,
    Package_NugetAddFailed = 1716,
    Package_NpmFailedToReadPackageJson = 1717,
    Package_NpmPackageJsonParseFailed = 1718,
    Package_NpmPackageJsonNotObject = 1719,
    Package_NpmAlreadyInstalledNoChanges = 1720,
    Package_NpmInstalledWithTypes = 1721,
    Package_NpmInstalled = 1722,
    Package_NpmFailedToUpdatePackageJson = 1723,
    Package_NpmFailedToInstall = 1724,

    // RepositoryCleanupService
    RepositoryCleanup_FailedToDeleteDirectory = 1725,

    // SourceControlResponseMiddleware
    SourceControl_SourceDirectoryNotFound = 1726,
    /// <summary>
    /// The source-control keys from 1726 to 1729 end with SourceControl_UnknownError as the last
    /// entry of the group.
    /// </summary>
    SourceControl_AbortedMergeToUnblockTask = 1727,
    SourceControl_FailedToResetGiteaPassword = 1728,
    SourceControl_UnknownError = 1729,

    // UnifiedDiffParser
    UnifiedDiff_NoHunks = 1730,
    /// <summary>
    /// The diff keys take 1730 to 1741. They cover hunks that overlap, hunks that reach past the
    /// file's end, mismatched context or deletion lines, unknown operations, and headers or line
    /// prefixes that cannot be parsed.
    /// </summary>
    UnifiedDiff_OverlapsPreviouslyAppliedHunks = 1731,
    UnifiedDiff_TargetsLineBeyondFile = 1732,
    UnifiedDiff_ReferencesLineBeyondEnd = 1733,
    UnifiedDiff_ContextLineMismatch = 1734,
    UnifiedDiff_DeleteLineBeyondFile = 1735,
    UnifiedDiff_DeletionLineMismatch = 1736,
    UnifiedDiff_UnknownOperation = 1737,
    UnifiedDiff_ExpectedToTouchOriginalLinesNoneMatched = 1738,
    UnifiedDiff_ExpectedToAddNewLinesNoneProvided = 1739,
    UnifiedDiff_MalformedHunkHeader = 1740,
    UnifiedDiff_UnexpectedLinePrefix = 1741,

    // AppRunService
    AppRun_ProjectNameRequired = 1742,
    /// <summary>
    /// AppRun keys run from 1742 to 1775 under this heading. The next-steps and checklist headings
    /// below continue the same prefix up to 1787.
    /// </summary>
    AppRun_ApplicationAlreadyOn = 1743,
    AppRun_StartingBackend = 1744,
    AppRun_WaitingForBackendPort = 1745,
    AppRun_SwitchOn = 1746,
    AppRun_Stopping = 1747,
    AppRun_SwitchOff = 1748,
    AppRun_Stopped = 1749,
    AppRun_AllProcessesStopped = 1750,
    AppRun_ToolsNotInstalled = 1751,
    AppRun_DevCertNotTrusted = 1752,
    AppRun_RestoreFailed = 1753,
    AppRun_BackendPortSelected = 1754,
    AppRun_DevCertTrustWarningStatus = 1755,
    AppRun_HotReloadRestart = 1756,
    AppRun_TerminatedByCancellation = 1757,
    AppRun_ExitedWithCode = 1758,
    AppRun_Cancelled = 1759,
    AppRun_BackendLoopCrashed = 1760,
    AppRun_CancelledWhileWaitingForBackendPort = 1761,
    AppRun_BackendPortUnavailableSkippingFrontend = 1762,
    AppRun_BackendPortReceivedWaitingForReady = 1763,
    AppRun_CancelledWhileWaitingForBackendReadiness = 1764,
    AppRun_BackendReadyLaunchingFrontend = 1765,
    AppRun_BackendStillStartingLaunchingFrontendFallback = 1766,
    AppRun_StartingDevServer = 1767,
    AppRun_NodeToolsNotInstalled = 1768,
    AppRun_NpmInstallFailedTail = 1769,
    AppRun_HotReload = 1770,
    AppRun_StillWaitingForFrontendUrl = 1771,
    AppRun_FrontendEndedWithoutStarting = 1772,
    AppRun_FrontendLoopCrashed = 1773,
    AppRun_StatusRunning = 1774,
    AppRun_StatusError = 1775,

    // Suggested next steps (App/Run user guidance)
    AppRun_NextStepTrustDevCertLabel = 1776,
    /// <summary>
    /// In each next-step pair the label has the even number and its description the next odd one:
    /// 1776/1777, 1778/1779, 1780/1781 and 1782/1783. The label for ViewResolveErrors is paired by
    /// number with the ViewCurrentErrors description.
    /// </summary>
    AppRun_NextStepTrustDevCertDescription = 1777,
    AppRun_NextStepInstallDependenciesLabel = 1778,
    AppRun_NextStepInstallDependenciesDescription = 1779,
    AppRun_NextStepViewResolveErrorsLabel = 1780,
    AppRun_NextStepViewCurrentErrorsDescription = 1781,
    AppRun_NextStepRetryLabel = 1782,
    AppRun_NextStepRetryDescription = 1783,

    // Checklist labels
    AppRun_ChecklistBackendRunning = 1784,
    /// <summary>
    /// The checklist keys take 1784 to 1787, one each for backend running, frontend running,
    /// frontend build errors and backend build errors.
    /// </summary>
    AppRun_ChecklistFrontendRunning = 1785,
    AppRun_ChecklistBuildErrorsFrontend = 1786,
    AppRun_ChecklistBuildErrorsBackend = 1787,

    // WindowsJobService
    WindowsJob_WindowsOnly = 1788,

    // App run node dependency sync
    AppRun_InstallingFrontendDependencies = 1789,
    /// <summary>
    /// Node_InstallRecordMissing holds 1790 inside the app-run dependency-sync group, well outside
    /// the other Node_ keys at 1641 to 1657.
    /// </summary>
    Node_InstallRecordMissing = 1790,

    // ZensaVex Cloud environment ownership safety
    Project_ZensaVexCloudEnvironmentsNotStopped = 1791,

    // Live ideation sessions
    Ideation_OpenCurrentSession = 2000,
    /// <summary>
    /// The ideation keys fill 2000 to 2025 with no gaps, so 2026 is the next free number in this
    /// block.
    /// </summary>
    Ideation_SessionEndedOpenCurrent = 2001,
    Ideation_SessionEnded = 2002,
    Ideation_SnapshotBeingSent = 2003,
    Ideation_InvalidExperimentFolder = 2004,
    Ideation_LinkedExperimentCannotBeDiscarded = 2005,
    Ideation_LinkedExperimentCannotBeAdopted = 2006,
    Ideation_PreviewServiceShuttingDown = 2007,
    Ideation_PreparingWorkspace = 2008,
    Ideation_PreparationInterrupted = 2009,
    Ideation_NoEditsToUndo = 2010,
    Ideation_LastEditUndone = 2011,
    Ideation_PreviewUpdatingAfterEdit = 2012,
    Ideation_PrototypeHasNoChanges = 2013,
    Ideation_PrototypeChangesPrepared = 2014,
    Ideation_BaselineUnavailable = 2015,
    Ideation_NoFrontendToPreview = 2016,
    Ideation_LocalFrontendUnavailable = 2017,
    Ideation_PreparingDependencies = 2018,
    Ideation_DependenciesIncomplete = 2019,
    Ideation_StartingPreview = 2020,
    Ideation_PreviewMockInteractions = 2021,
    Ideation_PreviewReady = 2022,
    Ideation_PreviewStopped = 2023,
    Ideation_SetupTimedOut = 2024,
    Ideation_ConnectionInterrupted = 2025,

    // Newer git guards and commit outcomes
    Git_FilesStillInConflict = 2100,
    /// <summary>
    /// The newer git keys restart at 2100, above every earlier block. 2100 to 2105 carry the Git_
    /// prefix, and 2106 to 2108 switch to Project_.
    /// </summary>
    Git_ConflictsFoundSyncingUpdateResolveThenRetry = 2101,
    Git_ConflictsFoundSyncingThisUpdateResolveThenRetry = 2102,
    Git_CodeServerUnreachableTaskNotSaved = 2103,
    Git_AskEngineerToSaveFixedFiles = 2104,
    Git_FileNotMergedByStudio = 2105,
    /// <summary>
    /// These Project_ keys hold 2106 to 2108, far from the Project range at 1000 to 1126. The
    /// prefix does not tell which block a key's number falls in.
    /// </summary>
    Project_MainBranchReady = 2106,
    Project_MainBranchUnavailable = 2107,
    Project_UpdateBranchMissing = 2108,
}
