/*
 * Pairs an optional name and description, with both a parameterless constructor and one that sets
 * both values.
 */
namespace Contracts.Domain.Logic.SystemContext;

public class Resource
{
    public string? Name { get; set; }
    public string? Description { get; set; }

    public Resource() { }

    public Resource(string? name, string? description)
    {
        Name = name;
        Description = description;
    }
}
