namespace Contracts.Dto.Tasks;

/// <summary>
/// Environment values for a local run: the backend's are set on the dotnet process, the front end's
/// are passed to Vite.
/// </summary>
public class TaskSecretsForLocalRunDto
{
    public Dictionary<string, string>? BackEndEnvVars { get; set; }
    public Dictionary<string, string>? FrontEndEnvVars { get; set; }
}
