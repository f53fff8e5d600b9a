/*
 * Describes a tool by its ToolType, description, response text and input parameters; each
 * parameter carries its CLR type and value and counts as required unless IsRequired is set false.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class Tool
{
    public string? Id { get; set; }
    public ToolType Name { get; set; }
    public string? Description { get; set; }
    public string? Response { get; set; }
    public List<ToolParameter> InputParameters { get; set; } = [];
}

public class ToolParameter
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public Type? Type { get; set; }
    public object? Value { get; set; }
    public bool IsRequired { get; set; } = true;
}
