namespace App.Local.Accessors;

/// <summary>
/// Holds the signed-in user's bearer token, which CloudServiceAccessor forwards to the cloud.
/// </summary>
public class TokenStoreService
{
    public string? Token { get; set; }
}
