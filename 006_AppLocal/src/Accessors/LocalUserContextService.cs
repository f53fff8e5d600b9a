namespace App.Local.Accessors;

/// <summary>
/// The user signed in to this local back end, filled from the caller's token.
/// </summary>
public class LocalUserContextService
{
    public Guid? UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
}
