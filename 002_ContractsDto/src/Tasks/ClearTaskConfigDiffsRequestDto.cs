/*
 * Request naming the project and task whose config diffs are cleared.
 */
namespace Contracts.Dto.Tasks;

public class ClearTaskConfigDiffsRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
}
