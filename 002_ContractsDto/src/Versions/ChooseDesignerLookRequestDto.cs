namespace Contracts.Dto.Versions;

/// <summary>
/// Pairs the chosen look with its BasedOn lineage so both travel together.
/// </summary>
public class ChooseDesignerLookRequestDto
{
    public Guid ProjectId { get; set; }
    public DesignerLookDto Look { get; set; } = new();

    /// <summary>
    /// Locked one-line takeaways per chosen direction (1–3) that this build
    /// straddles, in the designer's own voice. Carried onward with the Look so
    /// every downstream pass works from the user's stated preferences: flavor the
    /// foundation's standards, anchor each user type's UI strategy, arbitrate
    /// user-experience tradeoffs (never one direction wholesale). One per direction
    /// so the lineage is never collapsed into one take.
    /// </summary>
    public List<string> BasedOn { get; set; } = new();
}
