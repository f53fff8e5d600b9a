/*
 * Loads the config diffs of one planned task by asking the cloud TaskManager's GetTask for that
 * task. A missing or empty project or task id returns an empty list without any call. Any
 * exception from the call also returns an empty list.
 */
using Contracts.Dto;
using Contracts.Dto.Tasks;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;

namespace App.Local.Managers;

public partial class CodingManager : IManagerService
{
    [RequireAuthenticatedAttribute]
    public async Task<List<ConfigDiffDto>> LoadTaskConfigDiffsAsync(
        Guid? projectId,
        Guid? taskId)
    {
        if (!projectId.HasValue || projectId.Value == Guid.Empty)
        {
            return new List<ConfigDiffDto>();
        }

        if (!taskId.HasValue || taskId.Value == Guid.Empty)
        {
            return new List<ConfigDiffDto>();
        }

        try
        {
            TaskRequestDto taskRequest = new TaskRequestDto
            {
                ProjectId = projectId.Value,
                TaskId    = taskId.Value,
            };
            PlannedTaskDto? plannedTask = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto>("TaskManager", "GetTask", taskRequest);
            // A null task and a null ConfigDiffs collection both fall back to an empty list, so
            // every path returns a non-null list.
            List<ConfigDiffDto> configDiffs = plannedTask?.ConfigDiffs?.ToList() ?? new List<ConfigDiffDto>();
            return configDiffs;
        }
        catch
        {
            return new List<ConfigDiffDto>();
        }
    }
}
