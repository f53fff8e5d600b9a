/*
 * Starts a coding chat for a project, optionally tied to one task.
 */
namespace Contracts.Dto;

public class InitiateCodingChatDto
{
    public Guid ProjectId { get; set; }
    public Guid? TaskId { get; set; }
}
