using System.Collections.Generic;
using Contracts.Domain.Logic;

namespace Contracts.Dto.Design;

/// <summary>The fields of a Later item an author names when filing one — exactly what the
/// <c>add_later_item</c> tool accepts from a coding agent. A top-level type because its schema is
/// the tool's input schema.</summary>
public class AddLaterItemToolDto
{
    /// <summary>
    /// Same wording as AddLaterItemInputDto; change both together so agent and model see the same
    /// text.
    /// </summary>
    [SchemaDescription("Short user-visible title of the work for later, such as \"Share a list with family\".")]
    public string Title { get; set; } = string.Empty;

    [SchemaDescription("What it is and why, in enough detail to plan it as tasks when an update takes it.")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Example codes: "s1" is a whole screen, "s1/p2" is its second part; empty when no design
    /// applies.
    /// </summary>
    [SchemaDescription("Codes of the design screens or parts it would build, from the project design: \"s1\" for a whole screen, \"s1/p2\" for one part. Empty for work with no design.")]
    public List<string> DesignParts { get; set; } = new List<string>();
}
