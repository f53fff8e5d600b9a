using System;
using Contracts.Domain.Logic;

namespace Contracts.Dto.Design;

/// <summary>What the <c>remove_later_item</c> tool accepts from a coding agent.</summary>
public class RemoveLaterItemToolDto
{
    /// <summary>
    /// Only the item id is taken from the agent.
    /// </summary>
    [SchemaDescription("The Id of the Later item the person no longer wants.")]
    public Guid LaterItemId { get; set; }
}
