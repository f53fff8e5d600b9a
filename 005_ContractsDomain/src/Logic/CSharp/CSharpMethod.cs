/*
 * One method as read from C# source: its name, accessibility, static flag, return type, parameters
 * and attribute names as plain strings.
 */
namespace Contracts.Domain.Logic.CSharp;

public class CSharpMethod
{
    public string Name { get; set; } = string.Empty;
    public AccessibilityEnum Accessibility { get; set; }
    public bool IsStatic { get; set; }
    public CSharpTypeRef ReturnType { get; set; } = new();
    public List<CSharpParameter> Parameters { get; set; } = new();
    public List<string> Attributes { get; set; } = new();
}
