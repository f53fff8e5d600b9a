namespace Contracts.Domain.Logic.CSharp;

/// <summary>
/// A type as written in a member signature, unwrapped into its parts: Name is the simple name
/// without namespace ("List", "Guid", "TaskDto"), TypeArguments its generic arguments,
/// IsArray for T[], IsNullable for T? or Nullable&lt;T&gt;.
/// </summary>
public class CSharpTypeRef
{
    public string Name { get; set; } = string.Empty;
    public string DisplayText { get; set; } = string.Empty;
    public List<CSharpTypeRef> TypeArguments { get; set; } = new();
    public bool IsArray { get; set; }
    public bool IsNullable { get; set; }
    public bool IsEnum { get; set; }
    public bool IsTypeParameter { get; set; }
}
