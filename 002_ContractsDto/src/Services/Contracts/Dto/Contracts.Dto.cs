/*
 * Defines the request, response and message shapes that cross the service boundary, serialized
 * with System.Text.Json. Most are mutable property bags. Their strings and lists mostly default to
 * empty values, so a member missing from the JSON is read as empty rather than null. The two chat
 * message types, AIMessageDto and ErrorMessageDto, are immutable and can be built two ways: by the
 * serializer through their [JsonConstructor], or from a domain message entity. ConfigValueDto
 * converts to and from its entity and blanks the value of secret entries in both directions.
 */
using System.Text.Json.Serialization;
using Contracts.Domain.Database.ChatMessages;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Dto.BuildAndRun;
using Contracts.Dto.Tasks;

namespace Services.Contracts.Dto
{
    /// <summary>
    /// Carries the project both as a nullable name and as an id, plus the task whose changes are
    /// undone; nothing in this type requires the name and id to match.
    /// </summary>
    public class UndoAllTaskChangesRequestDto
    {
        public string? ProjectName { get; set; }
        public Guid ProjectId { get; set; }
        public Guid TaskId { get; set; }
    }

    /// <summary>
    /// Same identifiers as the whole-task undo, plus a nullable relative path that names the single
    /// file involved.
    /// </summary>
    public class UndoFileChangesRequestDto
    {
        public string? ProjectName { get; set; }
        public string? RelativeFilePath { get; set; }
        public Guid ProjectId { get; set; }
        public Guid TaskId { get; set; }
    }
}

namespace Contracts.Dto
{
    /// <summary>
    /// One request serves both outcomes: Accept true accepts the invitation with InvitationId,
    /// false declines it.
    /// </summary>
    public class AcceptOrDeclineInvitationRequestDto
    {
        public Guid InvitationId { get; set; }
        public bool Accept { get; set; }
    }
    
    public class AddDirectoryRequestDto
    {
        /// <summary>
        /// The empty-string defaults mean an omitted ProjectName or path deserializes to an empty
        /// string, never null, so callers must test for emptiness rather than null.
        /// </summary>
        public string ProjectName { get; set; } = string.Empty;
        public string RelativeDirectoryPath { get; set; } = string.Empty;
    }

    public class AddFileRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string RelativeFilePath { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
    }

    public class AddNewWorkflowToolCallDto
    {
        /// <summary>
        /// Unlike most strings in this file, these three have no initializer and stay null when the
        /// JSON omits them.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }
        public string ChangeSummary { get; set; }
    }

    public class AddNpmPackageResultDto
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string PackageJsonPath { get; set; } = string.Empty;
        public string BeforePackageJson { get; set; } = string.Empty;
        public string AfterPackageJson { get; set; } = string.Empty;
        public string InstallLog { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty list, so a result with no per-package entries serializes as an
        /// empty array rather than null.
        /// </summary>
        public List<AddNpmPackageResultItemDto> PackageResults { get; set; } = [];
    }

    public class AddNugetPackageResultDto
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string CsprojPath { get; set; } = string.Empty;
        public string BeforeCsproj { get; set; } = string.Empty;
        public string AfterCsproj { get; set; } = string.Empty;
        public string InstallLog { get; set; } = string.Empty;
        public List<AddNugetPackageResultItemDto> PackageResults { get; set; } = [];
    }

    public class AddThreadToTaskRequestDto
    {
        public Guid ProjectId { get; set; }
        public Guid TaskId { get; set; }
        public Guid ThreadId { get; set; }
    }

    public class AddWorkspaceFundsRequestDto
    {
        public Guid WorkspaceId { get; set; }
        /// <summary>
        /// Being an int, the amount can only express whole dollars, and the type itself does not
        /// rule out zero or negative values.
        /// </summary>
        public int AmountDollars { get; set; }
    }

    /// <summary>
    /// Immutable chat message: every property is get-only and is set once in one of the two
    /// constructors.
    /// </summary>
    public class AIMessageDto
    {
        public string Type { get; }
        public Guid Id { get; }
        public DateTime Timestamp { get; }
        public string Content { get; }
        public List<string> Attachments { get; }

        /// <summary>
        /// System.Text.Json matches these parameter names to the properties by name when reading.
        /// Type is not a parameter, so any incoming Type value is ignored and replaced by the class
        /// name.
        /// </summary>
        [JsonConstructor]
        public AIMessageDto(Guid id, DateTime timestamp, string content, List<string> attachments)
        {
            // nameof yields the literal class name at compile time, so renaming the class changes
            // the serialized Type value as well.
            Type = nameof(AIMessageDto);
            Id = id;
            Timestamp = timestamp;
            Content = content;
            // The list passed in is stored as is, so the caller and this DTO share the same list
            // instance.
            Attachments = attachments;
        }
        
        public AIMessageDto(AIMessage aiMessage)
        {
            Type = nameof(AIMessageDto); 
            Id = aiMessage.Id;
            Timestamp = aiMessage.Timestamp;
            Content = aiMessage.Content;
            // Copies the entity's attachments into a new list, so adding to or removing from the
            // domain message's list later does not change this DTO. If Attachments is null, the
            // List constructor throws ArgumentNullException.
            Attachments = new List<string>(aiMessage.Attachments);
        }
    }

    /// <summary>
    /// Snapshot of an app run. The Backend and Frontend summaries start as fresh instances, and all
    /// four lists start empty, so consumers can read them without null checks.
    /// </summary>
    public class AppRunStatusDto
    {
        public Guid? ProjectId { get; set; }
        public string? RunId { get; set; }
        public long Revision { get; set; }
        public AppOverallState Overall { get; set; }
        public bool IsOn { get; set; }
        public DateTime TimestampUtc { get; set; }
        public string? BackendUrl { get; set; }
        public string? FrontendUrl { get; set; }
        public int BackendPort { get; set; }
        /// <summary>
        /// Nullable with no default, unlike the summaries below, so a status may carry no next
        /// step.
        /// </summary>
        public NextStepDto? NextStep { get; set; }
        public bool RequiresDevCertificateTrustWarning { get; set; }
        public SubsystemSummaryDto Backend { get; set; } = new();
        public SubsystemSummaryDto Frontend { get; set; } = new();
        public List<ProblemDto> Problems { get; set; } = [];
        public List<string> Checklist { get; set; } = [];
        public List<string> BackendLogTail { get; set; } = [];
        public List<string> FrontendLogTail { get; set; } = [];
    }

    public class AppServiceInfoDto
    {
        public string Name { get; set; } = string.Empty;
        public string? Url { get; set; }
        public string? PublishProfileXml { get; set; }
        public string AppServicePlanId { get; set; } = string.Empty;
        public string AppServicePlanName { get; set; } = string.Empty;
        public string AppServicePlanSku { get; set; } = string.Empty;
    }

    public class ArtifactMethodSummaryDto
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
    }

    public class ArtifactTypeSummaryDto
    {
        public string? ArtifactType { get; set; }
        public List<ArtifactSummaryDto> Artifacts { get; set; } = [];
    }

    public class AuthenticateAzureResponseDto
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Both subscription lists are nullable and uninitialized, so a failed or partial
        /// authentication may leave either one null.
        /// </summary>
        public List<SubscriptionDto>? Subscriptions { get; set; }
        public List<TenantSubscriptionsDto>? TenantSubscriptions { get; set; }
    }

    public class AzureOAuthCallbackRequestDto
    {
        public string CallbackUrl { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string? RequiredSubscriptionId { get; set; }
    }

    public class AzureTenantDto
    {
        public string TenantId { get; set; } = string.Empty;
        public string? DefaultDomain { get; set; }
        public string? TenantCategory { get; set; }
        public string? CountryCode { get; set; }
        public string? DisplayName { get; set; }
    }

    /// <summary>
    /// Has a public parameterless constructor alongside the copying one. Declaring any constructor
    /// removes the implicit default, and the serializer uses this parameterless one when reading
    /// JSON.
    /// </summary>
    public class BackgroundBuildNoteDto
    {
        public Guid Id { get; set; }
        public string Text { get; set; } = string.Empty;
        public BackgroundBuildNoteStatus Status { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? PickedUpAt { get; set; }

        public BackgroundBuildNoteDto() { }

        /// <summary>
        /// Copies each field from the domain note. PickedUpAt keeps its null when the note has not
        /// been picked up.
        /// </summary>
        public BackgroundBuildNoteDto(BackgroundBuildNote note)
        {
            Id = note.Id;
            Text = note.Text;
            Status = note.Status;
            CreatedAt = note.CreatedAt;
            PickedUpAt = note.PickedUpAt;
        }
    }

    public class QueueBackgroundBuildNoteRequestDto
    {
        public string ParentThreadId { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// Queued and Retry are separate flags, and NoteId is nullable, so a response can report a note
    /// that was not queued and carry no id.
    /// </summary>
    public class QueueBackgroundBuildNoteResponseDto
    {
        public bool Queued { get; set; }
        public bool Retry { get; set; }
        public Guid? NoteId { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public class ReportBuildStepsToolRequestDto
    {
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Ordered list of steps, each with its own title and status, sent under one overall title.
        /// </summary>
        public List<BuildStepDto> Steps { get; set; } = [];
    }

    public class BuildStepDto
    {
        public string Title { get; set; } = string.Empty;
        public BuildStepStatus Status { get; set; }
    }

    public class BuildResultDto
    {
        public bool Succeeded { get; set; }
        public List<BuildErrorDto> Errors { get; set; } = [];
        public List<BuildErrorDto> Warnings { get; set; } = [];
    }

    public class CancelInvitationRequestDto
    {
        public Guid InvitationId { get; set; }
    }

    public class CancelWorkspacePlanRequestDto
    {
        public Guid WorkspaceId { get; set; }
    }

    public class ChangeUserRoleInWorkspaceRequestDto
    {
        public Guid WorkspaceId { get; set; }
        public Guid UserId { get; set; }
        public WorkspaceRole NewRole { get; set; }
    }

    public class CompleteBackgroundHandoffRequestDto
    {
        public string ParentThreadId { get; set; } = string.Empty;
        public string ParentToolCallId { get; set; } = string.Empty;
        public string Result { get; set; } = string.Empty;
        /// <summary>
        /// Cancelled travels with Result, so a completion can be reported as cancelled while still
        /// carrying result text.
        /// </summary>
        public bool Cancelled { get; set; }
    }

    public class CompleteBackgroundHandoffResponseDto
    {
        public bool Success { get; set; }
        public bool Retry { get; set; }
        /// <summary>
        /// Nullable, so a response may carry Success or Retry without any handoff.
        /// </summary>
        public SubAgentHandoffDto? Handoff { get; set; }
        public string Result { get; set; } = string.Empty;
    }

    public class CheckAndApplyMigrationsResponseDto
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public List<MigrationNoticeDto> Notices { get; set; } = [];
        public bool MigrationsApplied { get; set; }
        public bool RequiresAppUpdate { get; set; }
        public bool SwitchToUpdatesPending { get; set; }
        /// <summary>
        /// Nullable int: it stays null unless a failing migration's version is reported.
        /// </summary>
        public int? FailedMigrationVersion { get; set; }

        /// <summary>
        /// These three members travel together when an Azure re-authentication is needed; the
        /// workspace id and subscription id are nullable for responses without one.
        /// </summary>
        public bool AzureReauthRequired { get; set; }
        public Guid? WorkspaceId { get; set; }
        public string? AzureRequiredSubscriptionId { get; set; }
    }

    public class ConfigDiffDto
    {
        public ConfigDiffOperation Operation { get; set; }
        public ConfigItemDto Value { get; set; } = new ConfigItemDto();
        public string? Description { get; set; }
    }

    public class ConfigValueDto
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// JsonStringEnumConverter writes Type as the enum member's name instead of its number and
        /// accepts names when reading.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ConfigType Type { get; set; }
        public string Value { get; set; } = string.Empty;
        public bool IsSecret { get; set; }
        public Guid? SecretId { get; set; }
        public string? Description { get; set; }

        /// <summary>
        /// The only constructor and it takes parameters, so System.Text.Json binds JSON members to
        /// these parameters by name. secretId and description are optional and default to null.
        /// </summary>
        public ConfigValueDto(string name, ConfigType type, string value, bool isSecret, Guid? secretId = null, string? description = null)
        {
            this.Name = name;
            this.Type = type;
            this.Value = value;
            this.IsSecret = isSecret;
            this.SecretId = secretId;
            this.Description = description;
        }

        /// <summary>
        /// For a secret entity, null is passed in place of the value, so the DTO carries only
        /// IsSecret and SecretId. For example, IsSecret true with SecretId set gives a DTO whose
        /// Value is null and whose SecretId is unchanged. A non-secret entity's value is copied as
        /// is.
        /// </summary>
        public static ConfigValueDto FromEntity(ConfigValue entity) => new(entity.Name, entity.Type, entity.IsSecret ? null : entity.Value, entity.IsSecret, entity.SecretId, entity.Description);
        /// <summary>
        /// Mirrors FromEntity: when IsSecret is true, the entity's Value is set to null even if the
        /// DTO's Value holds text, so a secret's content never flows into the entity through this
        /// path.
        /// </summary>
        public ConfigValue ToEntity() => new()
        {
            Name = Name,
            Type = Type,
            Value = IsSecret ? null : Value,
            IsSecret = IsSecret,
            SecretId = SecretId,
            Description = Description
        };
    }

    public class ContentPartDto
    {
        public string? Text { get; set; }
        public string? Url { get; set; }
    }

    public class CreateProjectRequestDto
    {
        public Guid WorkspaceId { get; set; }
        public bool IsDesktopElectronProject { get; set; }
        public string Name { get; set; } = string.Empty;
        public string UserFriendlyName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string RepoName { get; set; } = string.Empty;
        public string GiteaRepoOwner { get; set; } = string.Empty;
        public bool UseVersionFlow { get; set; }
    }

    public class CreateProjectResponseDto
    {
        public bool Success { get; set; }
        public ProjectDto? Project { get; set; }
        public string? Message { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class CreateRepositoryResultDto
    {
        public bool Success { get; set; }
        public bool AlreadyExists { get; set; }
        public string? Message { get; set; }
        public RepositoryDto? Repository { get; set; }
    }

    public class CreateUserResponseDto
    {
        public UserDto? User { get; set; }
        /// <summary>
        /// GiteaPassword is the only member in this file marked with SensitiveData.
        /// </summary>
        [SensitiveData]
        public string GiteaPassword { get; set; } = string.Empty;
    }

    public class CreateWorkspaceRequestDto
    {
        public string WorkspaceName { get; set; } = string.Empty;
        public string? SetupIntentId { get; set; }
        public string? PaymentMethodId { get; set; }
    }

    public class CreateWorkspaceResponseDto
    {
        public WorkspaceDto? Workspace { get; set; }
        public bool CreditApplied { get; set; }
    }

    public class CSharpApiGenerationResultDto
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Has no setter, so the list instance is fixed for the object's lifetime and is filled by
        /// adding to it.
        /// </summary>
        public List<string> ChangedFiles { get; } = [];
    }

    public class DeleteDirectoryRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string RelativeDirectoryPath { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to false, so a request that omits ConfirmDelete arrives unconfirmed.
        /// </summary>
        public bool ConfirmDelete { get; set; }
    }

    /// <summary>
    /// Per-environment outcome: each resource has a deleted flag paired with a nullable error
    /// string, so one can succeed while the other fails.
    /// </summary>
    public class DeleteEnvironmentStatusDto
    {
        public string EnvironmentName { get; set; } = string.Empty;
        public bool SupabaseDeleted { get; set; }
        public string? SupabaseError { get; set; }
        public bool AzureDeleted { get; set; }
        public string? AzureError { get; set; }
    }

    public class DeleteFileRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string RelativeFilePath { get; set; } = string.Empty;
    }

    public class DeleteProjectRequestDto
    {
        public Guid ProjectId { get; set; }
    }

    /// <summary>
    /// Combines the outcome of each part of a project deletion, local files, repository and one
    /// status per environment, next to the overall Success and Message.
    /// </summary>
    public class DeleteProjectResultDto
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public bool LocalFilesDeleted { get; set; }
        public string? LocalFilesError { get; set; }
        public bool GiteaRepoDeleted { get; set; }
        public string? GiteaRepoError { get; set; }
        public List<DeleteEnvironmentStatusDto> EnvironmentStatuses { get; set; } = [];
    }

    public class DeleteRepoRequestDto
    {
        public Guid WorkspaceId { get; set; }
        public string RepoName { get; set; } = string.Empty;
    }

    public class DeleteWorkflowRequestDto
    {
        public Guid ProjectId { get; set; }
        public Guid WorkflowId { get; set; }
    }

    public class SaveDesignReferenceArtifactRequestDto
    {
        public Guid ThreadId { get; set; }
        public string ToolCallId { get; set; } = "";
        public string SnapshotJson { get; set; } = "";
    }

    public class GetDesignReferenceArtifactRequestDto
    {
        public Guid ArtifactId { get; set; }
    }

    public class DesignReferenceArtifactResponseDto
    {
        public Guid ArtifactId { get; set; }
        public Guid ProjectId { get; set; }
        /// <summary>
        /// Nullable, unlike the other ids here, so an artifact response can carry no version.
        /// </summary>
        public Guid? VersionId { get; set; }
        public Guid ThreadId { get; set; }
        public string ContentHash { get; set; } = "";
        public string SnapshotJson { get; set; } = "";
    }

    /// <summary>
    /// Recursive tree. Each node holds child nodes and files, both defaulting to empty lists, so
    /// leaves serialize with empty arrays.
    /// </summary>
    public class DirectoryNodeDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public List<DirectoryNodeDto> Subdirectories { get; set; } = [];
        public List<FileEntryDto> Files { get; set; } = [];
    }

    public class EditWorkflowRequestDto
    {
        public Guid ProjectId { get; set; }
        public Guid WorkflowId { get; set; }
        /// <summary>
        /// All three edit fields are nullable, so a request may carry any subset of name,
        /// description and summary.
        /// </summary>
        public string? NewWorkflowName { get; set; }
        public string? NewWorkflowDescription { get; set; }
        public string? ChangeSummary { get; set; }
    }

    public class EnsureAzureAccessRequestDto
    {
        public string? TenantId { get; set; }
        public string? RequiredSubscriptionId { get; set; }
    }

    public class BeginVersionEnvironmentProvisioningRequestDto
    {
        public Guid ProjectId { get; set; }
        public EnvironmentRole Role { get; set; }
        public string EnvironmentName { get; set; } = string.Empty;
        public string? Description { get; set; }
        public ZensaVexCloudTier? ZensaVexCloudTier { get; set; }
    }

    public class BeginVersionEnvironmentProvisioningResponseDto
    {
        public bool Success { get; set; }
        /// <summary>
        /// Nullable, so an unsuccessful begin can return no operation id. The end request below
        /// takes a non-nullable OperationId.
        /// </summary>
        public Guid? OperationId { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public class EndVersionEnvironmentProvisioningRequestDto
    {
        public Guid ProjectId { get; set; }
        public Guid OperationId { get; set; }
        public string EnvironmentName { get; set; } = string.Empty;
    }

    public class RecoverVersionEnvironmentProvisioningRequestDto
    {
        public Guid ProjectId { get; set; }
        /// <summary>
        /// Recovery request sends the start time it expects along with an explicit confirmation
        /// flag.
        /// </summary>
        public DateTime ExpectedStartedAtUtc { get; set; }
        public bool ConfirmPreviousOperationStopped { get; set; }
        public string EnvironmentName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Built the same way as AIMessageDto: immutable, with Type fixed to the class name in both
    /// constructors, plus an ErrorCode member.
    /// </summary>
    public class ErrorMessageDto
    {
        public string Type { get; }
        public Guid Id { get; }
        public DateTime Timestamp { get; }
        public string Content { get; }
        public string ErrorCode { get; }

        /// <summary>
        /// Parameter names map to the properties when deserializing. Type is excluded and is always
        /// set to the class name.
        /// </summary>
        [JsonConstructor]
        public ErrorMessageDto(Guid id, DateTime timestamp, string content, string errorCode)
        {
            Type = nameof(ErrorMessageDto);
            Id = id;
            Timestamp = timestamp;
            Content = content;
            ErrorCode = errorCode;
        }

        public ErrorMessageDto(ErrorMessage errorMessage)
        {
            Type = nameof(ErrorMessageDto);  
            Id = errorMessage.Id;
            Timestamp = errorMessage.Timestamp;
            Content = errorMessage.Content;
            // Copies the domain message's fields one to one, and the strings are taken as given.
            ErrorCode = errorMessage.ErrorCode;
        }
    }

    public class FileContentDto
    {
        public string? RelativeFilePath { get; set; }
        public string? Name { get; set; }
        public string? Content { get; set; }
        /// <summary>
        /// StartLine, EndLine and TotalLineCount are nullable, so a response for a whole file or a
        /// missing file can leave them unset.
        /// </summary>
        public int? StartLine { get; set; }
        public int? EndLine { get; set; }
        public int? TotalLineCount { get; set; }
        public bool IsTruncated { get; set; }
        /// <summary>
        /// Defaults to true, so any instance that never sets FileExists reports the file as
        /// present. A not-found result must set it to false explicitly.
        /// </summary>
        public bool FileExists { get; set; } = true;
        public string? ErrorMessage { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// Three separate lists of diff groups, all starting empty, so a bucket with no changes
    /// serializes as an empty array.
    /// </summary>
    public class FileDiffBucketsDto
    {
        public List<FileDiffGroupDto> DataModel { get; set; } = [];
        public List<FileDiffGroupDto> Frontend { get; set; } = [];
        public List<FileDiffGroupDto> Backend { get; set; } = [];
    }

    public class FileEntryDto
    {
        public Guid Id { get; set; }
        public string? FileName { get; set; }
        public string? FilePath { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class FileTreeDirectoryDto
    {
        public string? Name { get; set; }
        public List<FileTreeFileDto> Files { get; set; } = [];
        public List<FileTreeDirectoryDto> Subdirectories { get; set; } = [];
        /// <summary>
        /// JsonIgnore keeps this alias out of the JSON, so the list is written once under
        /// Subdirectories. The alias returns the same list instance, so changes made through either
        /// name are visible through both.
        /// </summary>
        [JsonIgnore]
        public List<FileTreeDirectoryDto> SubDirectories => Subdirectories;
    }
}
