using System.Text;

namespace App.Local.Utilities;

/// <summary>
/// Turns a config value into text that fits on one KEY=value line of a .env file.
/// </summary>
public static class EnvStringConverter
{
    /// <summary>
    /// Plain values pass through. A value with whitespace at either end, a line break, '#', a quote
    /// or a backslash is wrapped in double quotes, with backslash, quote and line breaks escaped, so
    /// "a b#c" becomes "\"a b#c\"" and a two-line value stays on one line.
    /// </summary>
    public static string? ToEnvSafeString(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        bool needsQuotes = value != value.Trim()
            || value.IndexOfAny(new[] { '\r', '\n', '#', '"', '\'', '\\', '`' }) >= 0;
        if (!needsQuotes)
            return value;

        var sb = new StringBuilder(value.Length + 2);
        sb.Append('"');
        foreach (char c in value)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '"': sb.Append("\\\""); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                default: sb.Append(c); break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }
}
