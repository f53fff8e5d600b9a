namespace App.Local.Utilities;

public static class PathUtility
{
    public static string CombineAndNormalize(params string[] parts) => NormalizePath(Path.Combine(parts));

    /// <summary>
    /// Uses '/' as the only separator, as the front end and git do.
    /// </summary>
    public static string NormalizePath(string path) => path.Replace('\\', '/');
}
