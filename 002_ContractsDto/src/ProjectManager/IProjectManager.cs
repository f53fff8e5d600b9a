using Contracts.Dto.Tasks;

namespace Contracts.Dto.ProjectManager;

/// <summary>
/// The cloud ProjectManager methods that App.Local names when it calls them.
/// </summary>
public interface IProjectManager
{
    Task<ProjectFullDto> GetProjectFull(ProjectIdDto request);
    Task<TaskSecretsForLocalRunDto> GetSecretsForLocalRunAsync(GetTaskSecretsForLocalRunRequestDto request);
}
