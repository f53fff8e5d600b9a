/*
 * Installs or checks the .NET 8 SDK, Node.js and Git for the current user. It takes a named
 * cross-process lock and walks a per-platform list of tool descriptions. Each description supplies
 * how to run the tool, parse its version, install it and where the local copy lives. Downloads are
 * cached under the user's Tools folder. Progress goes to the console as human-readable text and as
 * prefixed JSON status lines. With --verify-only nothing is installed and absent tools are
 * reported as missing; a failure that escapes the tool loop sets exit code 1 and is appended to a
 * log file in the cache folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ride.DependencyBootstrapper;

/// <summary>
/// Static entry point that holds all state; VerifyOnly is set once in Main before any tool is
/// checked, and the read-only fields below decide paths and platform branches.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Goes into the Node archive name and the extracted folder name, so the download and the path
    /// probed afterwards stay in step.
    /// </summary>
    const string NodeVersion = "23.9.0";
    /// <summary>
    /// Passed to the dotnet install script; TryFindRequiredDotnetSdkVersion and its failure message
    /// repeat this value as a literal, so all three must change together or every validation fails.
    /// </summary>
    const string DotnetVersion = "8.0.418";
    const string NodeReleaseUrlBase = "https://nodejs.org/dist/";
    /// <summary>
    /// Every Windows installer is downloaded from this root, including the Git archive.
    /// </summary>
    const string InstallerCdnRoot = "https://installers.example/storage/v1/object/public/installers/";

    static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    static readonly bool IsMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    /// <summary>
    /// Fixed to X64, so NodeRidSuffix resolves to darwin-x64 on macOS whatever the real hardware
    /// is.
    /// </summary>
    static readonly Architecture ProcessArch = Architecture.X64;

    /// <summary>
    /// Resolves to the profile folder plus Tools; every managed install lives below it.
    /// </summary>
    static readonly string ToolsRoot =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Tools");
    /// <summary>
    /// Downloads are kept here between runs and reused when the file is non-empty.
    /// </summary>
    static readonly string CacheDir = Path.Combine(ToolsRoot, ".cache", "installers");

    /// <summary>
    /// With the infinite value, WaitForCommandLineToolsCompletion returns only once the tools are
    /// detected and never throws its timeout.
    /// </summary>
    static readonly TimeSpan CommandLineToolsWaitTimeout = Timeout.InfiniteTimeSpan;
    /// <summary>
    /// Maximum wait for another running setup to release the named mutex before giving up with a
    /// TimeoutException.
    /// </summary>
    static readonly TimeSpan SetupLockTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Set from the command line at startup; when true, no tool is installed or removed and absent
    /// tools are reported as missing.
    /// </summary>
    static bool VerifyOnly;

    /// <summary>
    /// Order matters: dotnet is first, and a dotnet failure propagates out of EnsureAllTools, so
    /// Node and Git are then never checked.
    /// </summary>
    static readonly ToolSpec[] WindowsSpecs =
    [
        new("dotnet SDK 8", "dotnet", "--list-sdks", new Version(8, 0),
            ParseDotnet, InstallDotNet, () => Path.Combine(ToolsRoot, "dotnet"),
            ProbeName: "dotnet.exe", ForceInstall: true),
        new("Node.js", "node", "--version", new Version(23, 9),
            ParseNode, InstallNode, () => Path.Combine(ToolsRoot, "node", NodeExtractedFolder),
            ProbeName: "node.exe"),
        new("Git", "git", "--version", new Version(2, 3),
            ParseGit, InstallGit, () => Path.Combine(ToolsRoot, "git"),
            ProbeName: "git.exe")
    ];

    /// <summary>
    /// Also used on any platform that is not Windows. In that case the installers throw
    /// PlatformNotSupportedException, InstallGit does nothing, and ArtifactList yields no entries.
    /// Git has an empty local folder here because it comes from PATH, the Command Line Tools or
    /// brew.
    /// </summary>
    static readonly ToolSpec[] MacSpecs =
    [
        new("dotnet SDK 8", "dotnet", "--list-sdks", new Version(8, 0),
            ParseDotnet, InstallDotNet, () => Path.Combine(ToolsRoot, "dotnet"), ProbeName: "dotnet",
            ForceInstall: true),
        new("Node.js", "node", "--version", new Version(23, 9),
            ParseNode, InstallNode, () => Path.Combine(ToolsRoot, "node", NodeExtractedFolder, "bin"),
            ProbeName: "node"),
        new("Git", "git", "--version", new Version(2, 30),
            ParseGit, InstallGit, () => string.Empty, ProbeName: "git")
    ];

    /// <summary>
    /// Platform-and-architecture tag used in Node archive and folder names, e.g. win-x64 on
    /// Windows.
    /// </summary>
    static string NodeRidSuffix
    {
        get
        {
            if (IsWindows)
            {
                return "win-x64";
            }
            return ProcessArch == Architecture.Arm64 ? "darwin-arm64" : "darwin-x64";
        }
    }

    /// <summary>
    /// With the constants above this gives node-v23.9.0-win-x64.zip on Windows and
    /// node-v23.9.0-darwin-x64.tar.gz on macOS.
    /// </summary>
    static string NodeArchiveFileName => $"node-v{NodeVersion}-{NodeRidSuffix}{(IsWindows ? ".zip" : ".tar.gz")}";
    static string DotnetInstallerFileName => IsWindows ? "dotnet-install.ps1" : "dotnet-install.sh";
    /// <summary>
    /// Matches the single top-level folder inside the Node archive, so the spec's local folder
    /// points at the extracted binaries.
    /// </summary>
    static string NodeExtractedFolder => "node-v" + NodeVersion + "-" + NodeRidSuffix;
    static ToolSpec[] Specs => IsWindows ? WindowsSpecs : MacSpecs;

    /// <summary>
    /// Exceptions raised anywhere in setup, including a lock timeout, end up in the catch below.
    /// They produce a failed status line, a log entry and exit code 1.
    /// </summary>
    public static void Main(string[] args)
    {
        // The flag is matched case-insensitively; other arguments are ignored.
        VerifyOnly = args.Any(static a =>
            string.Equals(a, "--verify-only", StringComparison.OrdinalIgnoreCase));

        try
        {
            Console.WriteLine(VerifyOnly ? "Verifying your tools..." : "Checking your system...");
            // The cache folder is created before the lock, so later downloads and the fatal log
            // can assume it exists.
            Directory.CreateDirectory(CacheDir);

            // Holding the lock across the whole loop keeps two setups from installing or deleting
            // the same folders at once; disposing it releases the mutex.
            using (SetupLock.Acquire())
            {
                EnsureAllTools();
                ReportSetupEvent("setup", "done");
            }
        }
        catch (Exception ex)
        {
            ReportSetupEvent("setup", "failed", ex.Message);
            Console.Error.WriteLine("[Ride.DependencyBootstrapper] fatal error: " + ex.Message);
            TryWriteFatalLog(ex);
            // ExitCode is set instead of rethrowing, so the process ends normally with a non-zero
            // code.
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Prefixes each status line with a fixed marker, so the JSON can be told apart from the
    /// human-readable output on the same stream.
    /// </summary>
    static void ReportSetupEvent(string step, string state, string? detail = null)
    {
        Console.WriteLine("@@ride-setup " + FormatSetupEvent(step, state, detail));
    }

    /// <summary>
    /// Writes one compact JSON object, e.g. ("node", "failed", "x") gives
    /// {"step":"node","state":"failed","detail":"x"}.
    /// </summary>
    internal static string FormatSetupEvent(string step, string state, string? detail)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("step", step);
            writer.WriteString("state", state);
            // A null, empty or whitespace detail leaves the property out entirely instead of
            // writing an empty string.
            if (!string.IsNullOrWhiteSpace(detail)) writer.WriteString("detail", detail);
            writer.WriteEndObject();
        }

        // The inner using ends before this line, so the writer has flushed all bytes to the stream
        // by the time they are read.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Maps each cached file name to its download URL for the current platform; on macOS there is
    /// no Git entry because Git is installed through other means.
    /// </summary>
    static IEnumerable<(string FileName, string Url)> ArtifactList()
    {
        if (IsWindows)
        {
            yield return (DotnetInstallerFileName,
                $"{InstallerCdnRoot}{DotnetInstallerFileName}");
            yield return (NodeArchiveFileName,
                $"{InstallerCdnRoot}{NodeArchiveFileName}");
            yield return ("git-portable.exe",
                $"{InstallerCdnRoot}PortableGit-2.50.1-64-bit.7z.exe");
        }
        else if (IsMac)
        {
            yield return (DotnetInstallerFileName,
                "https://dot.net/v1/" + DotnetInstallerFileName);
            yield return (NodeArchiveFileName,
                $"{NodeReleaseUrlBase}v{NodeVersion}/{NodeArchiveFileName}");
        }
    }

    static string EnsureInstallerArtifact(string fileName)
    {
        // When no entry matches, FirstOrDefault returns the default tuple whose Url is null, which
        // triggers the exception.
        var url = ArtifactList().FirstOrDefault(e => e.FileName == fileName).Url
            ?? throw new InvalidOperationException("No installer is defined for " + fileName + " on this platform.");

        var destination = Path.Combine(CacheDir, fileName);

        // Any non-empty cached file is treated as complete and reused without downloading again.
        if (File.Exists(destination) && new FileInfo(destination).Length > 0)
            return destination;

        // Removes a zero-length leftover, so the download starts from an empty file.
        SafeDelete(destination);

        using var http = CreateHttpClient();
        // Blocks on the async download because the whole program runs synchronously.
        DownloadArtifactAsync(http, fileName, url, destination).GetAwaiter().GetResult();
        return destination;
    }

    /// <summary>
    /// Each artifact download gets its own client, which is disposed by the caller after one
    /// download.
    /// </summary>
    static HttpClient CreateHttpClient()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All
        };

        // Ten minutes is the per-attempt limit; each retry in DownloadArtifactAsync gets a fresh
        // ten minutes.
        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(10)
        };

        client.DefaultRequestHeaders.UserAgent.Clear();
        client.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("Ride.DependencyBootstrapper", "1.0"));

        return client;
    }

    /// <summary>
    /// Streams the response body straight to disk and retries up to five times. The waits between
    /// attempts are 2, 4, 6 and 8 seconds, 20 seconds in all. After the fifth failure the last
    /// error text is thrown.
    /// </summary>
    static async Task DownloadArtifactAsync(HttpClient http, string fileName, string url, string destination)
    {
        const int maxAttempts = 5;
        string last = "No error message.";

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                await using var stream = await http.GetStreamAsync(url).ConfigureAwait(false);

                // FileMode.Create truncates any earlier partial file, and FileShare.None keeps
                // other processes from reading it while it is written.
                await using (var file = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                {
                    await stream.CopyToAsync(file, 1 << 16).ConfigureAwait(false);
                }

                return;
            }
            catch (Exception ex)
            {
                last = ex.GetType().Name + ": " + ex.Message;
                // A failed attempt removes the partial file, so EnsureInstallerArtifact never
                // mistakes it for a finished download.
                SafeDelete(destination);

                if (attempt < maxAttempts)
                {
                    Console.WriteLine($"  retrying ({attempt + 1}/{maxAttempts})...");
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt)).ConfigureAwait(false);
                }
            }
        }

        // Reached only when all five attempts threw; the message carries the type and text of the
        // last exception.
        throw new InvalidOperationException($"Could not download {fileName} after {maxAttempts} attempts: {last}");
    }

    /// <summary>
    /// Best-effort delete: a missing file or an I/O or permission error is silently ignored.
    /// </summary>
    static void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Handles each spec in order. Dotnet goes through the managed path, where failures are
    /// rethrown. Other tools are version-checked against Required and installed when older or
    /// absent; their install failures are reported and the loop moves on to the next tool.
    /// </summary>
    static void EnsureAllTools()
    {
        foreach (var spec in Specs)
        {
            var toolName = spec.Exe;
            ReportSetupEvent(toolName, "checking");

            // ForceInstall specs skip the PATH version check below; only dotnet has it set in the
            // shown spec arrays.
            if (spec.ForceInstall)
            {
                if (IsDotnetSpec(spec))
                {
                    bool ready;
                    try
                    {
                        ready = EnsureManagedDotnetInstall(spec);
                    }
                    catch (Exception ex)
                    {
                        ReportSetupEvent(toolName, "failed", ex.Message);
                        // Rethrowing after the status line makes a dotnet failure fatal for the
                        // whole run.
                        throw;
                    }

                    // False means verify-only found no valid install and already reported it as
                    // missing, so ready is not sent.
                    if (ready)
                        ReportSetupEvent(toolName, "ready");
                }
                else if (VerifyOnly)
                {
                    ReportSetupEvent(toolName, "missing");
                }
                else
                {
                    Console.WriteLine($"[{spec.Name}] installing into {spec.OurFolder()} ...");
                    ReportSetupEvent(toolName, "installing");
                    try
                    {
                        spec.Install();
                        var installedVersion = GetVersion(spec);
                        Console.WriteLine(installedVersion is not null
                            ? $"[{spec.Name}] ready (SDK {installedVersion})."
                            : $"[{spec.Name}] install completed.");
                        ReportSetupEvent(toolName, "ready");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[{spec.Name}] install failed: {ex.Message}");
                        ReportSetupEvent(toolName, "failed", ex.Message);
                    }
                }

                continue;
            }

            // A null version means the tool could not be run or its output did not parse; both
            // lead to install.
            var v = GetVersion(spec);
            var firstOnPath = FirstInPath(spec.ProbeName) ?? string.Empty;
            // Only affects the wording of the OK message; an empty local folder, as for Git on
            // macOS, always counts as system PATH.
            var residesInOurTools = !string.IsNullOrEmpty(spec.OurFolder())
                                    && ResidesUnder(firstOnPath, spec.OurFolder());

            // Version compares component by component, so node 23.9.0 meets Required 23.9: the
            // parsed build 0 is greater than the unset build of the requirement.
            if (v is not null && v >= spec.Required)
            {
                Console.WriteLine(
                    $"{spec.Name}: OK (v{v}) via {(residesInOurTools ? "local install" : "system PATH")}.");
                ReportSetupEvent(toolName, "ready");
                continue;
            }

            if (VerifyOnly)
            {
                Console.WriteLine($"{spec.Name}: missing or older than {spec.Required}.");
                ReportSetupEvent(toolName, "missing");
                continue;
            }

            Console.WriteLine($"{spec.Name}: installing/upgrading to >= {spec.Required} ...");
            ReportSetupEvent(toolName, "installing");

            // Install errors are caught here, so one failing tool does not stop the rest of the
            // list.
            try
            {
                spec.Install();
                var after = GetVersion(spec);
                Console.WriteLine(after is not null
                    ? $"{spec.Name}: installation completed (now v{after})."
                    : spec.Name + ": installation finished.");
                ReportSetupEvent(toolName, "ready");
            }
            catch (Exception ex)
            {
                Console.WriteLine(spec.Name + ": installation failed: " + ex.Message);
                ReportSetupEvent(toolName, "failed", ex.Message);
            }
        }
    }

    static string OurDotnetExe() =>
        Path.Combine(ToolsRoot, "dotnet", IsWindows ? "dotnet.exe" : "dotnet");

    static bool IsDotnetSpec(ToolSpec spec) =>
        spec.Exe.Equals("dotnet", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true once a valid managed SDK exists and the environment points to it. An invalid
    /// install is deleted and reinstalled, and a second failed validation throws. In verify-only
    /// mode it reports missing and returns false without touching the disk.
    /// </summary>
    static bool EnsureManagedDotnetInstall(ToolSpec spec)
    {
        var installDir = spec.OurFolder();
        var existing = ValidateManagedDotnetInstall(spec);

        // Even when already valid, DOTNET_ROOT and the user path are refreshed, in case a previous
        // run stopped after installing but before configuring.
        if (existing.IsValid)
        {
            Console.WriteLine($"[{spec.Name}] ready (SDK {existing.Version}) via managed install.");
            ConfigureManagedDotnetEnvironment(installDir);
            AddToUserPath(installDir);
            return true;
        }

        Console.WriteLine(
            $"[{spec.Name}] managed install missing or invalid: {existing.Reason}");

        if (VerifyOnly)
        {
            ReportSetupEvent(spec.Exe, "missing", existing.Reason);
            return false;
        }

        if (Directory.Exists(installDir))
        {
            // Guard that recursive deletion only ever targets exactly ToolsRoot/dotnet.
            if (!IsExpectedManagedDotnetDirectory(installDir))
                throw new InvalidOperationException(
                    "Refusing to delete unexpected dotnet tools directory: " + installDir);

            Console.WriteLine($"[{spec.Name}] removing invalid managed install at {installDir} ...");
            DeleteManagedDotnetDirectory(installDir);
        }

        Console.WriteLine($"[{spec.Name}] installing into {installDir} ...");
        ReportSetupEvent(spec.Exe, "installing");
        // InstallDotNet also adds the folder to the user path, which is why the success path below
        // does not call AddToUserPath.
        spec.Install();

        // Validates again because the install script can exit with 0 without leaving the required
        // SDK behind.
        var installed = ValidateManagedDotnetInstall(spec);
        if (!installed.IsValid)
            throw new InvalidOperationException(
                spec.Name + " install completed, but validation failed: " + installed.Reason);

        Console.WriteLine($"[{spec.Name}] ready (SDK {installed.Version}).");
        ConfigureManagedDotnetEnvironment(installDir);
        return true;
    }

    /// <summary>
    /// Each check is cheaper than the next, and the first failing one gives the reason: folder,
    /// then executable, then a non-empty host/fxr folder, then a successful --list-sdks run, then
    /// the exact SDK version.
    /// </summary>
    static ManagedDotnetValidation ValidateManagedDotnetInstall(ToolSpec spec)
    {
        var installDir = spec.OurFolder();
        if (!Directory.Exists(installDir))
            return new ManagedDotnetValidation(false, null, installDir + " does not exist");

        var dotnetExe = OurDotnetExe();
        if (!File.Exists(dotnetExe))
            return new ManagedDotnetValidation(false, null, dotnetExe + " does not exist");

        var fxr = Path.Combine(installDir, "host", "fxr");
        if (!Directory.Exists(fxr) || !Directory.EnumerateDirectories(fxr).Any())
            return new ManagedDotnetValidation(false, null, fxr + " does not exist or is empty");

        // Runs the managed executable by full path, so an SDK found through PATH cannot satisfy
        // validation; 30 seconds caps a hung process.
        var response = Run(dotnetExe, spec.Args, timeoutMs: 30_000);
        if (response.Code != 0)
        {
            var message = string.IsNullOrWhiteSpace(response.StdErr)
                ? $"dotnet exited with code {response.Code}"
                : response.StdErr.Trim();
            return new ManagedDotnetValidation(false, null, message);
        }

        var version = TryFindRequiredDotnetSdkVersion(response.StdOut);
        if (version is null)
            return new ManagedDotnetValidation(false, null, "required SDK 8.0.418 was not found");

        return new ManagedDotnetValidation(true, version, string.Empty);
    }

    /// <summary>
    /// Unlike ParseDotnet, which takes any 8.x line, this accepts only the exact version, e.g. the
    /// line "8.0.418 [path]" matches but "8.0.100 [path]" does not.
    /// </summary>
    static Version? TryFindRequiredDotnetSdkVersion(string text)
    {
        foreach (var rawLine in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var versionText = rawLine.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
                              ?? string.Empty;
            if (string.Equals(versionText, "8.0.418", StringComparison.Ordinal)
                && Version.TryParse(versionText, out var version))
            {
                return version;
            }
        }

        return null;
    }

    /// <summary>
    /// Both paths are made absolute and lose trailing separators before comparing, so
    /// ToolsRoot/dotnet and ToolsRoot/dotnet/ count as equal; the comparison ignores case only on
    /// Windows.
    /// </summary>
    static bool IsExpectedManagedDotnetDirectory(string candidate)
    {
        var expected = Path.GetFullPath(Path.Combine(ToolsRoot, "dotnet"))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var actual = Path.GetFullPath(candidate)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(
            actual,
            expected,
            IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Sets the variables for this process, so later child processes use the managed SDK. On
    /// Windows they are also persisted for the user.
    /// </summary>
    static void ConfigureManagedDotnetEnvironment(string installDir)
    {
        Environment.SetEnvironmentVariable("DOTNET_ROOT", installDir);
        Environment.SetEnvironmentVariable("DOTNET_MULTILEVEL_LOOKUP", "0");

        // On macOS no user-level value is written; the shell profile line from AddToUserPath is
        // the only persistent change there.
        if (IsWindows)
        {
            SetUserEnvironmentVariableIfChanged("DOTNET_ROOT", installDir);
            SetUserEnvironmentVariableIfChanged("DOTNET_MULTILEVEL_LOOKUP", "0");
        }
    }

    /// <summary>
    /// Skips the write when the stored value already matches, avoiding a needless user environment
    /// update.
    /// </summary>
    static void SetUserEnvironmentVariableIfChanged(string name, string value)
    {
        var current = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
        if (UserEnvironmentValueMatches(current, value))
            return;

        Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.User);
    }

    /// <summary>
    /// A null current value, meaning the variable is unset, never matches even an empty target.
    /// </summary>
    internal static bool UserEnvironmentValueMatches(string? current, string value)
    {
        return current is not null
               && string.Equals(
                   current,
                   value,
                   IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// A reparse point such as a symlink or junction is removed as a link only, so the contents of
    /// its target are not deleted recursively.
    /// </summary>
    static void DeleteManagedDotnetDirectory(string installDir)
    {
        var info = new DirectoryInfo(installDir);
        if ((info.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
        {
            Directory.Delete(installDir);
            return;
        }

        Directory.Delete(installDir, recursive: true);
    }

    /// <summary>
    /// Returns the node executable inside the first subfolder of Tools/node, or null when the
    /// folder or executable is absent; InstallNode wipes the root before extracting, so normally
    /// only one subfolder exists.
    /// </summary>
    static string? OurNodeExe()
    {
        var nodeRoot = Path.Combine(ToolsRoot, "node");
        if (!Directory.Exists(nodeRoot)) return null;

        var subdir = Directory.EnumerateDirectories(nodeRoot).FirstOrDefault() ?? nodeRoot;
        var exe = IsWindows ? Path.Combine(subdir, "node.exe") : Path.Combine(subdir, "bin", "node");
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>
    /// Downloads the platform's dotnet install script and runs it into ToolsRoot/dotnet with the
    /// pinned version. It then does its own path and environment setup.
    /// </summary>
    static void InstallDotNet()
    {
        var installer = EnsureInstallerArtifact(DotnetInstallerFileName);
        var installDir = Path.Combine(ToolsRoot, "dotnet");
        Directory.CreateDirectory(installDir);

        if (IsWindows)
        {
            // -NoPath stops the script from editing PATH, since AddToUserPath below handles that;
            // the execution-policy bypass lets the unsigned downloaded script run.
            var arguments = $"-NoProfile -NonInteractive -NoLogo -ExecutionPolicy Bypass "
                            + $"-File \"{installer}\" -Version {DotnetVersion} -InstallDir \"{installDir}\" -NoPath";
            var response = Run("powershell.exe", arguments);
            if (response.Code != 0)
                throw new InvalidOperationException("dotnet-install.ps1 failed: " + response.StdErr);

            AddToUserPath(installDir);
            SetUserEnvironmentVariableIfChanged("DOTNET_ROOT", installDir);
            SetUserEnvironmentVariableIfChanged("DOTNET_MULTILEVEL_LOOKUP", "0");
        }
        else if (IsMac)
        {
            // Fails early with a clear message if the cached script vanished between download and
            // use.
            if (!File.Exists(installer))
                throw new FileNotFoundException("dotnet install script not found", installer);

            // The exit code of chmod is not checked; the script is run through bash below, which
            // does not need the execute bit.
            Run("/bin/chmod", "+x \"" + installer + "\"");
            var arguments = $"\"{installer}\" --version {DotnetVersion} --install-dir \"{installDir}\" --no-path";
            var response = Run("/bin/bash", arguments);
            if (response.Code != 0)
                throw new InvalidOperationException("dotnet-install.sh failed: " + response.StdErr);

            AddToUserPath(installDir);
            Environment.SetEnvironmentVariable("DOTNET_ROOT", installDir);
            Environment.SetEnvironmentVariable("DOTNET_MULTILEVEL_LOOKUP", "0");
        }
        else
        {
            throw new PlatformNotSupportedException("Only Windows and macOS are supported.");
        }
    }

    /// <summary>
    /// Replaces any previous Node install completely, then extracts the archive and adds the
    /// extracted binaries folder to the user path.
    /// </summary>
    static void InstallNode()
    {
        var archive = EnsureInstallerArtifact(NodeArchiveFileName);
        var nodeRoot = Path.Combine(ToolsRoot, "node");

        if (Directory.Exists(nodeRoot))
            Directory.Delete(nodeRoot, true);
        Directory.CreateDirectory(nodeRoot);

        if (IsWindows)
        {
            ZipFile.ExtractToDirectory(archive, nodeRoot);
        }
        else if (IsMac)
        {
            ExtractTarGz(archive, nodeRoot);
        }
        else
        {
            throw new PlatformNotSupportedException("Only Windows and macOS are supported.");
        }

        // The archive holds one top-level folder, so its binaries are in that folder on Windows
        // and in its bin subfolder on macOS.
        var subdir = Directory.EnumerateDirectories(nodeRoot).FirstOrDefault() ?? nodeRoot;
        AddToUserPath(IsWindows ? subdir : Path.Combine(subdir, "bin"));
    }

    static void InstallGit()
    {
        if (IsWindows) InstallGitWindows();
        else if (IsMac) InstallGitMac();
    }

    /// <summary>
    /// The Git download is a self-extracting archive: -o names the output folder and -y answers
    /// prompts with yes. Only its cmd folder goes on the user path.
    /// </summary>
    static void InstallGitWindows()
    {
        var archive = EnsureInstallerArtifact("git-portable.exe");
        var gitRoot = Path.Combine(ToolsRoot, "git");

        if (Directory.Exists(gitRoot))
            Directory.Delete(gitRoot, true);
        Directory.CreateDirectory(gitRoot);

        // The leading space in the arguments is harmless; the executable is the cached download
        // itself.
        var response = Run(archive, " -o\"" + gitRoot + "\" -y");
        if (response.Code != 0)
            throw new InvalidOperationException("PortableGit extraction failed: " + response.StdErr);

        AddToUserPath(Path.Combine(gitRoot, "cmd"));
    }

    /// <summary>
    /// Tries each source in turn and stops at the first that gives a working git: PATH first, then
    /// the Command Line Tools, then brew. It throws if none yields one.
    /// </summary>
    static void InstallGitMac()
    {
        if (GitIsUsable(FirstInPath("git")))
        {
            Console.WriteLine("Git already available on PATH - skipping install.");
            return;
        }

        // May block until the user finishes the system installer dialog.
        EnsureCommandLineTools();

        if (GitIsUsable(FirstInPath("git")))
        {
            Console.WriteLine("Git available via Apple Command Line Tools.");
            return;
        }

        // FirstInPath returns null when brew is absent, which skips straight to the final
        // exception.
        var brew = FirstInPath("brew");
        if (!string.IsNullOrEmpty(brew))
        {
            Console.WriteLine("Installing Git via Homebrew ...");
            var response = Run(brew, "install git");
            if (response.Code != 0)
                throw new InvalidOperationException("brew install git failed: " + response.StdErr);

            if (GitIsUsable(FirstInPath("git")))
            {
                Console.WriteLine("Git available via Homebrew.");
                return;
            }

            throw new InvalidOperationException(
                "Homebrew reported success installing Git, but Git is still not usable.");
        }

        throw new InvalidOperationException(
            "Git is not installed and neither Command Line Tools nor Homebrew are available. "
            + "Install Git manually (e.g. `xcode-select --install` or Homebrew) and rerun this tool.");
    }

    /// <summary>
    /// Returns at once if the tools work; otherwise it launches the installer and waits, emitting
    /// devtools waiting and ready status lines around the wait.
    /// </summary>
    static void EnsureCommandLineTools()
    {
        if (CommandLineToolsPresent())
            return;

        Console.WriteLine("Apple Command Line Tools not found. Attempting to launch installer...");

        // A non-zero exit here, e.g. when the installer cannot be started, stops setup for Git
        // with the tool's stderr text.
        var response = Run("xcode-select", "--install");
        if (response.Code != 0)
            throw new InvalidOperationException(
                "Unable to launch Command Line Tools installer: " + response.StdErr);

        Console.WriteLine("Command Line Tools installation initiated.");
        Console.WriteLine("A macOS dialog may request your password and/or an icon may appear in your menu bar.");
        Console.WriteLine("Waiting for the installation to complete (leave this window open)...");

        ReportSetupEvent("devtools", "waiting");
        WaitForCommandLineToolsCompletion(CommandLineToolsWaitTimeout);
        ReportSetupEvent("devtools", "ready");
    }

    /// <summary>
    /// Polls every five seconds until CommandLineToolsPresent succeeds; an infinite timeout
    /// disables the throwing branch.
    /// </summary>
    static void WaitForCommandLineToolsCompletion(TimeSpan timeout)
    {
        var spinner = new[] { '|', '/', '-', '\\' };
        var stopwatch = Stopwatch.StartNew();
        var spinnerIndex = 0;

        while (true)
        {
            if (CommandLineToolsPresent())
            {
                Console.WriteLine("\nApple Command Line Tools detected.");
                return;
            }

            if (timeout != Timeout.InfiniteTimeSpan && stopwatch.Elapsed >= timeout)
            {
                Console.WriteLine();
                throw new InvalidOperationException(
                    "Timed out waiting for the Command Line Tools installation. "
                    + "Complete the installer and rerun this tool.");
            }

            // The carriage return redraws the same console line, cycling the four spinner
            // characters.
            Console.Write($"\rWaiting for Apple Command Line Tools to finish... {spinner[spinnerIndex++ % spinner.Length]}");
            Thread.Sleep(TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// Counts the tools as present only if xcode-select -p prints an existing folder holding
    /// usr/bin/git and that git runs within ten seconds.
    /// </summary>
    static bool CommandLineToolsPresent()
    {
        var response = Run("xcode-select", "-p");
        if (response.Code != 0) return false;

        var dir = (response.StdOut ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;

        var gitPath = Path.Combine(dir, "usr", "bin", "git");
        if (!File.Exists(gitPath)) return false;

        var gitResult = Run(gitPath, "--version", timeoutMs: 10_000);
        return gitResult.Code == 0;
    }

    /// <summary>
    /// Runs tar through /usr/bin/env, so the tar found on PATH does the extraction.
    /// </summary>
    static void ExtractTarGz(string archive, string destinationDirectory)
    {
        var response = Run("/usr/bin/env", $"tar -xzf \"{archive}\" -C \"{destinationDirectory}\"");
        if (response.Code != 0)
            throw new InvalidOperationException("tar extraction failed: " + response.StdErr);
    }

    /// <summary>
    /// Dotnet prefers the managed executable and falls back to dotnet on PATH. Node looks only at
    /// the managed install and returns null otherwise, so a PATH node never counts. Other tools are
    /// run by name from PATH.
    /// </summary>
    static Version? GetVersion(ToolSpec spec)
    {
        if (spec.Exe.Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var managed = OurDotnetExe();
            if (File.Exists(managed))
            {
                var managedResult = Run(managed, spec.Args);
                // A managed dotnet that exits non-zero falls through to the PATH lookup instead of
                // returning null.
                if (managedResult.Code == 0)
                    return spec.Parse(managedResult.StdOut);
            }
        }

        if (spec.Exe.Equals("node", StringComparison.OrdinalIgnoreCase))
        {
            var managed = OurNodeExe();
            if (!string.IsNullOrEmpty(managed) && File.Exists(managed))
            {
                var managedResult = Run(managed, spec.Args);
                if (managedResult.Code == 0)
                    return spec.Parse(managedResult.StdOut);
            }

            return null;
        }

        var (code, stdout, _) = Run(spec.Exe, spec.Args);
        return code != 0 ? null : spec.Parse(stdout);
    }

    /// <summary>
    /// Returns the first SDK line whose version starts with 8., e.g. "8.0.418 [path]" gives
    /// 8.0.418. It returns null when no 8.x SDK is listed.
    /// </summary>
    static Version? ParseDotnet(string text)
    {
        foreach (var line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var verStr = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
                         ?? string.Empty;
            if (verStr.StartsWith("8.", StringComparison.Ordinal))
            {
                // Keeps only the leading three numbers, so a preview suffix such as "-rc.1" does
                // not stop the parse.
                var m = Regex.Match(verStr, @"^\d+\.\d+\.\d+");
                if (m.Success && Version.TryParse(m.Value, out var v))
                    return v;
            }
        }
        return null;
    }

    static Version? ParseNode(string text)
    {
        // Finds the first vX.Y.Z in the output, e.g. "v23.9.0" gives 23.9.0; with no match the
        // group is empty and null is returned.
        var m = Regex.Match(text, @"v(\d+\.\d+\.\d+)");
        return !string.IsNullOrEmpty(m.Groups[1].Value) ? Version.Parse(m.Groups[1].Value) : null;
    }

    static Version? ParseGit(string text)
    {
        // Takes three components only, so "git version 2.50.1.windows.1" gives 2.50.1.
        var m = Regex.Match(text, @"git version (\d+\.\d+\.\d+)");
        return !string.IsNullOrEmpty(m.Groups[1].Value) ? Version.Parse(m.Groups[1].Value) : null;
    }

    /// <summary>
    /// Appends a UTC timestamp and the full exception text, followed by a blank line; any failure
    /// while logging is swallowed so it cannot hide the original error.
    /// </summary>
    static void TryWriteFatalLog(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            var logPath = Path.Combine(CacheDir, "bootstrapper-error.log");
            File.AppendAllText(logPath, $"[{DateTime.UtcNow:O}] {ex}" + "\r\n" + "\r\n");
            Console.Error.WriteLine("Details were written to " + logPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs a process with both streams captured. It returns its exit code and text, or -1 with a
    /// message on start failure, exception or timeout. Callers can therefore test Code without a
    /// try block.
    /// </summary>
    static (int Code, string StdOut, string StdErr) Run(string exe, string args, int timeoutMs = 600_000)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Streams are read asynchronously through events, so neither pipe can fill up and
            // block the child while the other is drained.
            using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();

            using var outDone = new ManualResetEventSlim(false);
            using var errDone = new ManualResetEventSlim(false);

            // A null Data marks the end of the stream; the event is set so the final lines can be
            // awaited after exit.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null)
                {
                    outDone.Set();
                    return;
                }

                stdout.AppendLine(e.Data);
            };

            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null)
                {
                    errDone.Set();
                    return;
                }

                stderr.AppendLine(e.Data);
            };

            if (!process.Start())
                return (-1, string.Empty, "Failed to start process");

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // On timeout the whole process tree is killed and whatever stdout had arrived is still
            // returned.
            if (!process.WaitForExit(timeoutMs))
            {
                try
                {
                    process.Kill(true);
                }
                catch
                {
                }

                return (-1, stdout.ToString(), $"Process timed out after {timeoutMs} ms");
            }

            // WaitForExit can return before the last output events have run; waiting for both end
            // markers, at most five seconds each, keeps trailing lines from being lost.
            outDone.Wait(5_000);
            errDone.Wait(5_000);

            return (process.ExitCode, stdout.ToString(), stderr.ToString());
        }
        catch (Exception ex)
        {
            return (-1, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Uses where on Windows and which elsewhere, and returns the first listed match or null if the
    /// lookup fails.
    /// </summary>
    static string? FirstInPath(string exeBaseName)
    {
        var (code, stdout, _) = Run(IsWindows ? "where" : "which", exeBaseName);
        if (code != 0) return null;

        // Removes carriage returns first, so a Windows where result like "a\r\nb" gives the clean
        // first path a.
        return stdout.Replace("\r", string.Empty)
            .Split(['\n'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();
    }

    /// <summary>
    /// Plain prefix test on absolute paths, e.g. Tools/git/cmd/git.exe under Tools/git gives true;
    /// an empty argument gives false.
    /// </summary>
    static bool ResidesUnder(string candidate, string folder)
    {
        if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(folder))
            return false;

        var cand = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar);
        var dir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        var comparison = IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        return cand.StartsWith(dir, comparison);
    }

    /// <summary>
    /// Persists a folder on the user's path. On Windows it goes to the front of the user Path
    /// value. On macOS an export line is appended to the login profile for the current shell.
    /// Neither changes PATH of this running process.
    /// </summary>
    static void AddToUserPath(string folder)
    {
        if (string.IsNullOrEmpty(folder))
            return;

        if (IsWindows)
        {
            // Reads only the user-level value, so machine-level entries are not copied into it.
            var list = new List<string>((Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) ?? string.Empty)
                .Split(';', StringSplitOptions.RemoveEmptyEntries));

            // Membership is an exact, case-insensitive entry match; an already listed folder is
            // left where it is.
            if (!list.Contains(folder, StringComparer.OrdinalIgnoreCase))
            {
                list.Insert(0, folder);
                Environment.SetEnvironmentVariable("Path", string.Join(';', list), EnvironmentVariableTarget.User);
            }
        }
        else if (IsMac)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var shell = Environment.GetEnvironmentVariable("SHELL") ?? string.Empty;

            // zsh maps to .zprofile and bash to .bash_profile; any other or unset SHELL falls back
            // to .profile.
            var profile = shell.Contains("zsh", StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(home, ".zprofile")
                : shell.Contains("bash", StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(home, ".bash_profile")
                    : Path.Combine(home, ".profile");

            var line = "export PATH=\"" + folder + ":$PATH\"";
            // Finding the exact export line already in the profile makes repeat runs add nothing.
            if (File.Exists(profile) && File.ReadAllText(profile).Contains(line, StringComparison.Ordinal))
                return;

            File.AppendAllText(profile, $"{Environment.NewLine}# Added by Ride Dependency Bootstrapper{Environment.NewLine}{line}{Environment.NewLine}");
        }
    }

    /// <summary>
    /// A null or empty path falls back to running git by name, so git resolved through PATH is
    /// tested.
    /// </summary>
    static bool GitIsUsable(string? exe)
    {
        var r = Run(!string.IsNullOrEmpty(exe) ? exe : "git", "--version", 30_000);
        return r.Code == 0;
    }

    /// <summary>
    /// Describes one tool. Exe and Args form the version command and Parse turns its output into a
    /// Version compared with Required. ProbeName is looked up on PATH; OurFolder is evaluated on
    /// each call and may be empty. ForceInstall sends the spec down the managed-install path.
    /// </summary>
    private sealed record ToolSpec(
        string Name,
        string Exe,
        string Args,
        Version Required,
        Func<string, Version?> Parse,
        Action Install,
        Func<string> OurFolder,
        string ProbeName,
        bool ForceInstall = false);

    /// <summary>
    /// Wraps a named system mutex so only one setup at a time runs for this user session or
    /// machine; Acquire obtains it and Dispose releases it.
    /// </summary>
    private sealed class SetupLock : IDisposable
    {
        private readonly Mutex _mutex;

        private SetupLock(Mutex mutex)
        {
            _mutex = mutex;
        }

        /// <summary>
        /// Tries the mutex without waiting, announces the wait if another setup holds it, then
        /// waits up to SetupLockTimeout.
        /// </summary>
        public static SetupLock Acquire()
        {
            var mutex = new Mutex(false, "Ride.DependencyBootstrapper.Setup");
            try
            {
                // AbandonedMutexException from either wait means the previous holder exited
                // without releasing; the mutex is then owned by this thread, so the catch below
                // proceeds as if acquired.
                if (!mutex.WaitOne(TimeSpan.Zero))
                {
                    Console.WriteLine("Waiting for another ZensaVex Studio setup to finish...");
                    if (!mutex.WaitOne(SetupLockTimeout))
                    {
                        mutex.Dispose();
                        throw new TimeoutException("Another ZensaVex Studio setup is still running. Close other ZensaVex Studio windows and try again.");
                    }
                }
            }
            catch (AbandonedMutexException)
            {
            }

            // If Acquire timed out, the mutex was disposed and the exception thrown before this
            // line, so a lock is only returned when owned.
            return new SetupLock(mutex);
        }

        public void Dispose()
        {
            // ReleaseMutex throws ApplicationException when the thread does not own the mutex;
            // that is ignored so disposal still completes.
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
            _mutex.Dispose();
        }
    }

    /// <summary>
    /// Reason is empty when valid and otherwise holds the first failed check; Version is set only
    /// when valid.
    /// </summary>
    private sealed record ManagedDotnetValidation(bool IsValid, Version? Version, string Reason);
}
