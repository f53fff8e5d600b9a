namespace Contracts.Domain.Logic.CSharp;

public class CSharpParameter
{
    public string Name { get; set; } = string.Empty;
    public CSharpTypeRef Type { get; set; } = new();
    public bool HasDefaultValue { get; set; }
}
