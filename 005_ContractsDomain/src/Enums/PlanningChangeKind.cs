/*
 * Planning change kinds: three sections plus adding, updating or deleting workflows.
 */
namespace Contracts.Domain.Enums;

public enum PlanningChangeKind
{
    Overview,
    UserTypes,
    Definitions,
    AddWorkflow,
    UpdateWorkflow,
    DeleteWorkflow
}
