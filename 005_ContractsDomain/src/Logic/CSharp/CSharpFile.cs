namespace Contracts.Domain.Logic.CSharp;

/// <summary>
/// The classes and enums declared in one C# source file, as read through Roslyn.
/// </summary>
public class CSharpFile
{
    public string FilePath { get; set; } = string.Empty;
    public List<CSharpClass> Classes { get; set; } = new();
    public List<CSharpEnum> Enums { get; set; } = new();
}
