namespace Contracts.Domain.Logic.CodeSystemContext;

public class ServiceArchitecture
{
    public List<Manager> Managers { get; set; } = new();
    public List<Engine> Engines { get; set; } = new();
    public List<Accessor> Accessors { get; set; } = new();
    public List<Utility> Utilities { get; set; } = new();
}
