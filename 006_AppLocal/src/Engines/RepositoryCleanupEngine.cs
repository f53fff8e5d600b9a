using App.Local.Utilities.I18n;

namespace App.Local.Engines;

/// <summary>
/// Removes a local repository folder completely.
/// </summary>
public static class RepositoryCleanupEngine
{
    private const int MaxAttempts = 3;

    /// <summary>
    /// Git writes its object files read-only, so every attribute is reset before the recursive
    /// delete. A delete that fails (for example while an editor or the indexer still holds a file)
    /// is retried after a short pause; the last failure is thrown with the folder named.
    /// </summary>
    public static void DeleteRepository(string path)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    return;
                }

                foreach (string entry in Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(entry, FileAttributes.Normal);
                }

                Directory.Delete(path, recursive: true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= MaxAttempts)
                {
                    string message = string.Format(new LocalizerFactory().Create().T(LocalStringKey.RepositoryCleanup_FailedToDeleteDirectory), path);
                    throw new IOException(message, ex);
                }

                Thread.Sleep(TimeSpan.FromMilliseconds(500 * attempt));
            }
        }
    }
}
