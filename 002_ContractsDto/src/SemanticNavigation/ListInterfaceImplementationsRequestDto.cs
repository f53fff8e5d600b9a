/*
 * Asks for the implementations of an interface, or one of its members, in a project.
 */
namespace Contracts.Dto.SemanticNavigation;

public class ListInterfaceImplementationsRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    /// <summary>
    /// "IFoo" or "IFoo.Method".
    /// </summary>
    public string Name { get; set; } = string.Empty;
}
