namespace Contracts.Domain.Logic.CodeSystemContext;

/// <summary>
/// One back-end service of a generated project: its csproj and its layer folders, all relative to
/// the project root.
/// </summary>
public class ServiceContext
{
    public ServiceContext(string name, string RelativeProjPath)
    {
        Name = name;
        this.RelativeProjPath = RelativeProjPath;
    }

    public string Name { get; set; }
    public string RelativeProjPath { get; set; }
    public string ManagersRelative { get; set; } = string.Empty;
    public string EnginesRelative { get; set; } = string.Empty;
    public string AccessorsRelative { get; set; } = string.Empty;
    public string UtilitiesRelative { get; set; } = string.Empty;
}
