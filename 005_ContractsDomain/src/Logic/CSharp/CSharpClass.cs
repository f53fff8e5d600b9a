namespace Contracts.Domain.Logic.CSharp;

/// <summary>
/// A class or record declaration. ImplementsIManagerService and IsServiceOnlyManager come from the
/// semantic model (interfaces and [ServiceOnlyManager]).
/// </summary>
public class CSharpClass
{
    public string Name { get; set; } = string.Empty;
    public string Namespace { get; set; } = string.Empty;
    public AccessibilityEnum Accessibility { get; set; }
    public bool IsAbstract { get; set; }
    public bool IsStatic { get; set; }
    public bool IsRecord { get; set; }
    public List<string> TypeParameters { get; set; } = new();
    public string? BaseTypeName { get; set; }
    public bool ImplementsIManagerService { get; set; }
    public bool IsServiceOnlyManager { get; set; }
    public List<CSharpProperty> Properties { get; set; } = new();
    public List<CSharpMethod> Methods { get; set; } = new();
}
