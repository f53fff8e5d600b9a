/*
 * Records a run with a string Id, and its creation time defaults to DateTime.MinValue.
 */
namespace Contracts.Domain.Logic;

public class WorkflowRun
{
    public string Id { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.MinValue;
}
