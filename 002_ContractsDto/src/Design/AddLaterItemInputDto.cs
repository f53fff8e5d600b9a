using Contracts.Domain.Logic;

namespace Contracts.Dto.Design;

/// <summary>The authored fields of an added Later item, as the structured-output model returns it.</summary>
public class AddLaterItemInputDto
{
    /// <summary>
    /// The schema descriptions are what the structured-output model reads; keep them in line with
    /// AddLaterItemToolDto.
    /// </summary>
    [SchemaDescription("Short user-visible title of the work for later, such as \"Share a list with family\".")]
    public string Title { get; set; } = string.Empty;

    [SchemaDescription("What it is and why, in enough detail to plan it as tasks when an update takes it.")]
    public string Description { get; set; } = string.Empty;
}
