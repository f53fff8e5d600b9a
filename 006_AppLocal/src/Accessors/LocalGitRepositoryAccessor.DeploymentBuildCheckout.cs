using System;
using System.IO;

namespace App.Local.Accessors;

public partial class LocalGitRepositoryAccessor
{
    public sealed partial class DeploymentBuildCheckout
    {
        private bool _disposed;

        /// <summary>
        /// Deletes the scratch checkout folder. Git writes its object files read-only, so attributes
        /// are reset before deleting. A folder that cannot be removed is logged and left behind rather
        /// than failing the deployment that owned it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                if (!Directory.Exists(RepoPath))
                {
                    return;
                }

                foreach (var file in Directory.EnumerateFiles(RepoPath, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }

                Directory.Delete(RepoPath, recursive: true);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Could not delete the deployment build checkout at {RepoPath}", RepoPath);
            }
        }
    }
}
