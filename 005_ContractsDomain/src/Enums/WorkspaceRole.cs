/*
 * Workspace roles, Owner or Member; Owner is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum WorkspaceRole
{
    Owner,
    Member
}
