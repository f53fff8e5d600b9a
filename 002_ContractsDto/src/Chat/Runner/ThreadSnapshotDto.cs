namespace Contracts.Dto.Chat.Runner;

/// <summary>
/// Messages arrive as raw JSON elements; tool calls carry a "Type" of ToolCallMessageDto.
/// </summary>
public class ThreadSnapshotDto
{
    public List<object> Messages { get; set; } = new();
}
