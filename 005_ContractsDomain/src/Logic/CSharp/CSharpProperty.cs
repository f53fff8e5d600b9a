namespace Contracts.Domain.Logic.CSharp;

public class CSharpProperty
{
    public string Name { get; set; } = string.Empty;
    public AccessibilityEnum Accessibility { get; set; }
    public bool IsStatic { get; set; }
    public CSharpTypeRef Type { get; set; } = new();
}
