using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace App.Local.Utilities;

public static class ProcessUtilities
{
    /// <summary>
    /// A token naming one project's run: the same for the same root, safe as a file name, and passed on the
    /// command lines of the run's processes so that leftovers can be found again.
    /// </summary>
    public static string CreateProjectRunMarker(string projectRoot)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(projectRoot)));
        return "ride-run-" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    public static void KillProcessesByCommandFragment(string fragment, params string[] processNames)
    {
        foreach (var pid in GetProcessIdsByCommandFragment(fragment, processNames))
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                KillProcessTree(process);
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
        }
    }

    /// <summary>
    /// The processes named one of <paramref name="processNames"/> whose command line holds <paramref name="fragment"/>.
    /// </summary>
    public static List<int> GetProcessIdsByCommandFragment(string fragment, params string[] processNames)
    {
        var pids = new List<int>();
        if (string.IsNullOrEmpty(fragment) || OperatingSystem.IsWindows())
            return pids;

        var psi = new ProcessStartInfo("ps", "-eo pid=,args=") { RedirectStandardOutput = true, UseShellExecute = false };
        using var ps = Process.Start(psi);
        if (ps is null)
            return pids;
        var output = ps.StandardOutput.ReadToEnd();
        ps.WaitForExit();

        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.TrimStart();
            var space = trimmed.IndexOf(' ');
            if (space <= 0 || !int.TryParse(trimmed[..space], out var pid) || pid == Environment.ProcessId)
                continue;
            if (!trimmed[(space + 1)..].Contains(fragment, StringComparison.Ordinal))
                continue;
            try
            {
                using var process = Process.GetProcessById(pid);
                if (processNames.Length == 0 || processNames.Any(n => string.Equals(process.ProcessName, n, StringComparison.OrdinalIgnoreCase)))
                    pids.Add(pid);
            }
            catch (ArgumentException)
            {
            }
        }

        return pids;
    }

    public static void KillProcessTree(Process process)
    {
        if (!process.HasExited)
            process.Kill(entireProcessTree: true);
    }

    /// <summary>
    /// Windows job objects are not made here: null everywhere, and callers end children through KillProcessTree.
    /// </summary>
    public static IDisposable? AttachJobIfSupported(Process process) => null;
}
