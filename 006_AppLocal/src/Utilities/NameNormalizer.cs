using System.Text.RegularExpressions;

namespace App.Local.Utilities;

public static class NameNormalizer
{
    /// <summary>
    /// Lower-case ASCII letters and digits joined by single '-', at most <paramref name="maxLength"/> characters;
    /// "rxx" when nothing usable remains.
    /// </summary>
    public static string ToSafeName(string name, int maxLength = 50)
    {
        var safe = Regex.Replace((name ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (safe.Length > maxLength)
            safe = safe[..maxLength].TrimEnd('-');
        return safe.Length == 0 ? "rxx" : safe;
    }

    /// <summary>
    /// The name Azure resources of an environment carry: letters and digits only, lower case, at most 20.
    /// </summary>
    public static string ToAzureEnvironmentName(string name)
    {
        var azure = Regex.Replace((name ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]", string.Empty);
        return azure.Length > 20 ? azure[..20] : azure;
    }
}
