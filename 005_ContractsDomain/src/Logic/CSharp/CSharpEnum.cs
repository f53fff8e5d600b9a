/*
 * An enum as read from C# source: its name, its accessibility and its members.
 */
namespace Contracts.Domain.Logic.CSharp;

public class CSharpEnum
{
    public string Name { get; set; } = string.Empty;
    public AccessibilityEnum Accessibility { get; set; }
    public List<CSharpEnumMember> Members { get; set; } = new();
}
