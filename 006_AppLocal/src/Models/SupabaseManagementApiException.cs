namespace App.Local.Models;

/// <summary>
/// Thrown when a Supabase Management API request fails at the HTTP level.
/// </summary>
public sealed class SupabaseManagementApiException : Exception
{
    /// <summary>
    /// The message carries both the numeric code and the enum name, so a status with no named
    /// member still shows its number.
    /// </summary>
    public SupabaseManagementApiException(string endpoint, System.Net.HttpStatusCode statusCode)
        : base($"Supabase API request to {endpoint} failed ({(int)statusCode} {statusCode}).")
    {
        Endpoint = endpoint;
        StatusCode = statusCode;
    }

    public string Endpoint { get; }
    public System.Net.HttpStatusCode StatusCode { get; }
}
