using System;

namespace Contracts.Dto.Design;

/// <summary>The <c>remove_later_item</c> tool's arguments as the server receives them — which Later
/// item the person no longer wants.</summary>
public class RemoveLaterItemRequestDto
{
    /// <summary>
    /// Adds ProjectId to the tool's single field.
    /// </summary>
    public Guid ProjectId { get; set; }

    public Guid LaterItemId { get; set; }
}
