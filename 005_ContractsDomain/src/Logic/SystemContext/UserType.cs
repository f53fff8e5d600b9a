/*
 * Holds a user type with a generated Id, a key, a name and a description, and renders it as one
 * bullet line.
 */
namespace Contracts.Domain.Logic.SystemContext;

public class UserType
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Key { get; set; } = string.Empty;

    public string? Name { get; set; }
    public string? Description { get; set; }

    public UserType() { }

    public UserType(string name, string description)
    {
        // Sets Key to the same empty value as the property default.
        Key = string.Empty;
        Name = name;
        Description = description;
    }

    public string ToReadableString()
    {
        // Null Name or Description joins as empty text, and unlike TermDefinition the result has
        // no trailing newline.
        return "- " + Name + ": " + Description;
    }
}
