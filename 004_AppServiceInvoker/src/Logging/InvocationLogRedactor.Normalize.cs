using System.Text;
using System.Text.Json;

namespace App.ServiceInvoker.Logging;

public static partial class InvocationLogRedactor
{
    /// <summary>
    /// Lower-cases a member, header or JSON key name and drops everything but letters and digits,
    /// so ClientSecret, client_secret and client-secret compare equal. Raw JSON key text is
    /// unescaped first, so an escaped key cannot hide a sensitive name from the pre-scan.
    /// </summary>
    private static string Normalize(string name)
    {
        if (name.Contains('\\'))
        {
            try
            {
                name = JsonSerializer.Deserialize<string>("\"" + name + "\"") ?? name;
            }
            catch (JsonException)
            {
                // Not a valid escape sequence: the raw text is normalized as it is.
            }
        }

        var normalized = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            if (char.IsLetterOrDigit(c))
            {
                normalized.Append(char.ToLowerInvariant(c));
            }
        }

        return normalized.ToString();
    }
}
