using System.Text;

namespace App.ServiceInvoker.Logging;

public static partial class InvocationLogRedactor
{
    /// <summary>
    /// Lower-cases a member, header or JSON key name and drops everything but letters and digits,
    /// so ClientSecret, client_secret and client-secret compare equal.
    /// </summary>
    private static string Normalize(string name)
    {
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
