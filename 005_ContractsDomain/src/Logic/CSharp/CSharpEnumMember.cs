/*
 * One enum member's name and its numeric value, held as a long.
 */
namespace Contracts.Domain.Logic.CSharp;

public class CSharpEnumMember
{
    public string Name { get; set; } = string.Empty;
    public long Value { get; set; }
}
