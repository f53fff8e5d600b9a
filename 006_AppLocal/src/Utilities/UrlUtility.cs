namespace App.Local.Utilities;

public static class UrlUtility
{
    /// <summary>
    /// A bare host gets "https://"; an "http://" URL is moved to https. A trailing slash is
    /// dropped, e.g. "Example.com/" gives "https://Example.com".
    /// </summary>
    public static string EnsureHttpsUrl(string url)
    {
        string trimmed = (url ?? string.Empty).Trim().TrimEnd('/');
        if (trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return "https://" + trimmed["http://".Length..];
        }

        return "https://" + trimmed.TrimStart('/');
    }
}
