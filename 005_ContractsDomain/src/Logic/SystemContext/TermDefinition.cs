/*
 * Holds a glossary term with a generated Id and a key, and renders it as one bullet line.
 */
using System.Text;

namespace Contracts.Domain.Logic.SystemContext;

public class TermDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Key { get; set; } = string.Empty;

    public string? Name { get; set; }
    public string? Description { get; set; }

    public string ToReadableString()
    {
        StringBuilder sb = new StringBuilder();

        // A null Name or Description becomes empty text in the interpolation, for example "- :
        // text", and AppendLine ends the result with a newline.
        sb.AppendLine($"- {Name}: {Description}");

        return sb.ToString();
    }
}
