using System;

namespace Contracts.Domain.Enums;

public enum ToolType
{
    /// <summary>
    /// Members carry no explicit numbers, so each one's value is its position. ReadFile is zero and
    /// therefore the default. Add new tools only at the end: inserting or removing a member in the
    /// middle renumbers every later one. Any tool type stored or sent as a number would then
    /// resolve to a different tool. Existing obsolete members stay in place for the same reason.
    /// </summary>
    ReadFile,
    OpenFile,
    EditFile,
    AddFile,
    DeleteFile,
    RenameFile,
    MoveFile,
    AddDirectory,
    DeleteDirectory,
    MoveDirectory,
    RenameDirectory,
    /// <summary>
    /// Find and FindAndReplace are distinct tools. A name-based lookup must match them exactly, not
    /// by prefix.
    /// </summary>
    Find,
    FindAndReplace,
    UpdateProjectConfig,
    AddDefinitions,
    UpdateDefinitions,
    DeleteDefinitions,
    AddUserTypes,
    UpdateUserTypes,
    DeleteUserTypes,
    UpdateTermDefinitions,
    UpdateOverview,
    UpdateDevicePlatformPosture,
    AddWorkflow,
    UpdateWorkflow,
    DeleteWorkflow,
    GetCodeFileSource,
    GetArtifactSource,
    ChatWithUser,
    Finish,
    AddArtifactChange,
    GetCallStackByManagerAndMethod,
    GetStoreDetails,
    AddVolatilityAssessment,
    UpdateArtifactChange,
    ShowQuestionnaireToUser,
    AddResource,
    UpdateResources,
    DeleteResource,
    RunValidationScripts,
    ListChangedFiles,
    GetFileDiffs,
    GetProjectFileTree,
    SearchNugetPackages,
    SearchNpmPackages,
    AddNugetPackage,
    AddNpmPackage,
    StartApp,
    StopApp,
    GetAppStatus,
    RequestUploadAttachment,
    /// <summary>
    /// RepoFs, PackageManager and AppControl sit beside the single-purpose file, package and app
    /// tools above. Keep both sets, because both names exist as members.
    /// </summary>
    RepoFs,
    PackageManager,
    AppControl,
    SetWorkflowPlanned,
    AddPlanningTask,
    UpdatePlanningTask,
    DeletePlanningTask,
    UpdateDesign,
    ReadMe,
    GetTaskQueue,
    StartTask,
    TaskChecklist,
    GetWorkflowDetails,
    GetWorkflowList,
    GetTaskDetails,
    FinishInitialPlanning,
    ReadConfigs,
    StoreTaskCompletionReport,
    InitiateTaskCompletionReview,
    ReconcileWorkflowImplemented,
    ResolveWorkflowPendingAsImplemented,
    AcknowledgeTaskPlanningCompletionReports,
    GetCompletedTasksPage,
    /// <summary>
    /// BatchedRepoFs is its own member, distinct from RepoFs, and each gets a different number.
    /// </summary>
    BatchedRepoFs,
    ListReferenceDocuments,
    GetReferenceDocument,
    GetReferenceDocumentAttachments,
    GetBuildLogs,
    GetConsoleLogs,
    GetNetworkLogs,
    GetNetworkRequestFullBodies,
    ReadCallStack,
    SemanticClassReadOperation,
    ListInterfaceImplementations,
    GetReferences,
    Shadcn,
    /// <summary>
    /// EngageSubAgent and ReturnSubAgentResult are paired. The first opens a child thread and the
    /// second returns its result to the parent.
    /// </summary>
    EngageSubAgent,
    ReturnSubAgentResult,
    UpdateOrganizationAbout,
    UpdateOrganizationNarrativeSections,
    UpdateOrganizationRoles,
    UpdateOrganizationBusinessConcepts,
    UpdateOrganizationSystems,
    UpdateOrganizationProcesses,
    UpdateOrganizationInterviewChecklist,
    FinishOrganizationContextSession,
    UpdateOwnerSoftwareDefinitionOverview,
    UpdateOwnerSoftwareDefinitionWorkflows,
    UpdateOwnerSoftwareDefinitionUserTypes,
    UpdateOwnerSoftwareDefinitionDefinitions,
    FinishOwnerSoftwareDefinitionSession,
    UpdateDesignBrief,
    SetDesignBriefSupplement,
    UpdateVersionOverview,
    AddVersionWorkflow,
    UpdateVersionWorkflow,
    DeleteVersionWorkflow,
    UpdateVersionUserTypes,
    UpdateVersionDefinitions,
    UpdateVersionDevicePlatformPosture,
    GetVersionPreviewMetadata,
    PerformVersionPreviewAction,
    CaptureVersionPreviewScreenshot,
    VersionChecklist,
    UpdateVersionWorkflowImplementedDetails,
    GetCurrentVersionSystemContext,
    FinishVersionRequirementsCoordinator,
    AddVersionPlanningTask,
    UpdateVersionPlanningTask,
    DeleteVersionPlanningTask,
    SetVersionWorkflowPlanned,
    GetVersionTaskQueue,
    GetVersionTaskDetails,
    FinishVersionTaskPlanning,
    AttachImagesToTask,
    /// <summary>
    /// Request a captive-browser upload for a *new* task attachment. The
    /// server stages a PendingUpload, restarts the captive browser (which
    /// navigates to /__upload-attachment when the response is serialized),
    /// and streams the file as a stage4.task_attachment_uploaded custom
    /// stream event. The new attachment does not exist until the user
    /// actually uploads — there's no checklist of pre-existing attachments
    /// to look up.
    /// </summary>
    RequestTaskImageUpload,
    /// <summary>
    /// Unlike RequestTaskImageUpload, this name refers to an image that is imported rather than
    /// uploaded through the captive browser.
    /// </summary>
    ImportTaskImageToProject,
    CaptureDesignReference,
    GetIdeaNotebook,
    SaveIdeaNote,
    SendIdeasToPlanning,
    SaveIdeaPlan,
    /// <summary>
    /// Obsolete: superseded by <see cref="ShowLooks"/>. Kept only so legacy
    /// task-log entries deserialize; do not route to it from event handlers or
    /// the tool registry.
    /// </summary>
    IdeaWorkspace,
    /// <summary>
    /// Off-task "vibe" chat turn from the Ideas navbar Ask Vibe input. Runs
    /// opportunistically between task turns — consumes the task's
    /// <c>pendingAskVibeQuestions</c> queue, drives
    /// <c>VibeAskService</c> against the per-task
    /// vibe LLM, and persists the answer back to the queue. Distinct from
    /// <see cref="Shadcn"/> which is the live UI-task tool.
    /// </summary>
    AskVibeQuestion,
    /// <summary>
    /// Ideas navbar Looks&gt;Review. Opens the preview as a blurred read-only
    /// "Command Center" whose only active affordance is the LooksMenu; every
    /// selectable element invites the user to note concerns and queue a
    /// pendingNote. Ends with the mandatory done/skip_all check-in —
    /// <see cref="AskVibeQuestion"/> is intentionally unavailable in this state.
    /// </summary>
    ShowLooks,
    /// <summary>
    /// Deprecated — the Ideas navbar no longer exposes a pin-a-UI-note mode.
    /// Kept only so stored tool-call history referencing the old name still
    /// deserializes. Nothing routes to it anymore; <see cref="ShowLooks"/> is
    /// the equivalent entry point for "let me point at an element".
    /// </summary>
    QueueUiNote,
    /// <summary>
    /// Accessory progress tool for the in-preview Looks menu. Lets Tac report
    /// the smallest useful state transitions while handling a user's look-and-feel
    /// request, e.g. <c>started_build</c>, <c>stopped_build</c>, <c>started_tac_work</c>,
    /// and <c>done_all</c>. Produces no artifacts / file edits.
    /// </summary>
    ReportBuildSteps,
    /// <summary>
    /// Later items are added and removed here, and MoveTaskToLater moves a task into them. Append
    /// any further later-list tools after UpdateLook so that existing numbers stay fixed.
    /// </summary>
    AddLaterItem,
    MoveTaskToLater,
    RemoveLaterItem,
    ReadDesign,
    UpdateLook
}
