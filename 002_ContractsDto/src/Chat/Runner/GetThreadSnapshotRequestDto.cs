/*
 * Asks for the snapshot of one chat thread, named by its string ThreadId.
 */
namespace Contracts.Dto.Chat.Runner;

public class GetThreadSnapshotRequestDto
{
    public string ThreadId { get; set; } = string.Empty;
}
