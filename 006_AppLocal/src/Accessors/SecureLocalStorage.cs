/*
 * Keeps per-user secret strings in the platform's own store, each addressed by an account string
 * "userId:key" that Account builds and checks. Public members go through GetStringValue,
 * SaveStringValue or RemoveValue. These test Windows, then macOS, then Linux, and pass the account
 * to one of three nested stores with the same Read/Write/Delete shape; any other platform gets
 * PlatformNotSupportedException. Typed secrets are stored as JSON and deserialized on read, and a
 * missing entry reads as null on every platform. On Linux the file store runs each
 * load-change-save under FileLock.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Dto;

namespace App.Local.Accessors;

/// <summary>
/// Per-user secrets kept on this machine, keyed by user id and a key name: the Windows Credential
/// Manager on Windows, the login Keychain (through the <c>security</c> tool) on macOS, and on Linux,
/// where no keychain is used, a JSON file under ~/.ride readable only by its owner.
/// </summary>
public static class SecureLocalStorage
{
    /// <summary>
    /// Part of every Keychain item's service field and of every Windows credential target, so
    /// changing it makes all previously saved secrets unreachable.
    /// </summary>
    private const string ServiceName = "ZensaVex.Studio";
    private const string GiteaPasswordKey = "GiteaPassword";
    private const string SupabaseTokenKey = "SupabaseToken";
    /// <summary>
    /// Stops two threads of this process from interleaving a load and a save on the Linux file,
    /// which would lose one of the writes; it only covers threads of this process.
    /// </summary>
    private static readonly object FileLock = new();

    public static string? GetGiteaPassword(string userId) => GetStringValue(userId, GiteaPasswordKey);

    public static void SaveGiteaPassword(string userId, string password) => SaveStringValue(userId, GiteaPasswordKey, password);

    /// <summary>
    /// Returns null when nothing is stored; a stored value that is not valid JSON for the DTO makes
    /// the deserializer throw.
    /// </summary>
    public static SupabasePatDto? GetSupabaseToken(string userId) => GetJson<SupabasePatDto>(userId, SupabaseTokenKey);

    public static ProjectEnvironmentSecret? GetProjectEnvironmentSecret(string userId, Guid projectId, string environmentName)
        => GetJson<ProjectEnvironmentSecret>(userId, ProjectEnvironmentSecretKey(projectId, environmentName));

    public static void RemoveProjectEnvironmentSecret(string userId, Guid projectId, string environmentName)
        => RemoveValue(userId, ProjectEnvironmentSecretKey(projectId, environmentName));

    /// <summary>
    /// Also public for reading raw keys; a blank user id or key throws in Account before any
    /// platform is checked.
    /// </summary>
    public static string? GetStringValue(string userId, string key)
    {
        var account = Account(userId, key);
        if (OperatingSystem.IsWindows()) return WindowsCredentials.Read(account);
        if (OperatingSystem.IsMacOS()) return MacKeychain.Read(account);
        if (OperatingSystem.IsLinux()) return UserFileStore.Read(account);
        throw PlatformNotSupported();
    }

    private static void SaveStringValue(string userId, string key, string value)
    {
        var account = Account(userId, key);
        if (OperatingSystem.IsWindows()) WindowsCredentials.Write(account, value);
        else if (OperatingSystem.IsMacOS()) MacKeychain.Write(account, value);
        else if (OperatingSystem.IsLinux()) UserFileStore.Write(account, value);
        else throw PlatformNotSupported();
    }

    private static void RemoveValue(string userId, string key)
    {
        var account = Account(userId, key);
        if (OperatingSystem.IsWindows()) WindowsCredentials.Delete(account);
        else if (OperatingSystem.IsMacOS()) MacKeychain.Delete(account);
        else if (OperatingSystem.IsLinux()) UserFileStore.Delete(account);
        else throw PlatformNotSupported();
    }

    /// <summary>
    /// Absent or whitespace-only values give null instead of reaching the deserializer, so an entry
    /// saved as blank behaves like a missing one.
    /// </summary>
    private static T? GetJson<T>(string userId, string key) where T : class
    {
        var json = GetStringValue(userId, key);
        return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json);
    }

    /// <summary>
    /// The N format writes the Guid as 32 hex digits with no hyphens, so environment "staging"
    /// gives ProjectEnvironmentSecret:&lt;32 hex&gt;:staging; the environment name is inserted as
    /// given, and each project/environment pair gets its own entry.
    /// </summary>
    private static string ProjectEnvironmentSecretKey(Guid projectId, string environmentName)
        => $"ProjectEnvironmentSecret:{projectId:N}:{environmentName}";

    /// <summary>
    /// Builds the account every store is keyed on; user "u1" with key "GiteaPassword" gives
    /// "u1:GiteaPassword". Both parts must be non-blank, otherwise ArgumentException is thrown with
    /// the English message for the part at fault.
    /// </summary>
    private static string Account(string userId, string key)
    {
        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException(Text(LocalStringKey.SecureStorage_UserIdRequired), nameof(userId));
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException(Text(LocalStringKey.SecureStorage_KeyRequired), nameof(key));
        return $"{userId}:{key}";
    }

    private static PlatformNotSupportedException PlatformNotSupported()
        => new(Text(LocalStringKey.SecureStorage_PlatformNotSupported));

    /// <summary>
    /// Error texts are always taken in English, whatever language the user chose.
    /// </summary>
    private static string Text(LocalStringKey key) => LocalStrings.Get(key, LanguagePreference.English);

    /// <summary>The login Keychain, one generic password per account under the Studio service name.</summary>
    private static class MacKeychain
    {
        // find-generic-password exits 44 when the item does not exist.
        private const int ItemNotFound = 44;

        /// <summary>
        /// With -w the tool prints only the password plus a newline, which is trimmed off; a
        /// missing item gives null, and any other non-zero exit code throws with the tool's error
        /// output.
        /// </summary>
        public static string? Read(string account)
        {
            var (exitCode, stdout, stderr) = Run("find-generic-password", "-s", ServiceName, "-a", account, "-w");
            if (exitCode == ItemNotFound) return null;
            if (exitCode != 0) throw new InvalidOperationException($"security find-generic-password failed ({exitCode}): {stderr}");
            return stdout.TrimEnd('\n');
        }

        // -U updates an existing item instead of failing on a duplicate.
        public static void Write(string account, string value)
        {
            // Any non-zero exit code throws with the tool's error output.
            var (exitCode, _, stderr) = Run("add-generic-password", "-U", "-s", ServiceName, "-a", account, "-w", value);
            if (exitCode != 0) throw new InvalidOperationException($"security add-generic-password failed ({exitCode}): {stderr}");
        }

        public static void Delete(string account)
        {
            // A missing item counts as already deleted, so removing the same account twice is
            // harmless.
            var (exitCode, _, stderr) = Run("delete-generic-password", "-s", ServiceName, "-a", account);
            if (exitCode != 0 && exitCode != ItemNotFound) throw new InvalidOperationException($"security delete-generic-password failed ({exitCode}): {stderr}");
        }

        /// <summary>
        /// Runs the tool at its fixed path with each argument added through ArgumentList, so a
        /// value containing spaces or quotes stays one argument; both outputs are read to the end
        /// before waiting, so the exit code is final when returned.
        /// </summary>
        private static (int ExitCode, string Stdout, string Stderr) Run(params string[] args)
        {
            var psi = new ProcessStartInfo("/usr/bin/security")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi)!;
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, stdout, stderr);
        }
    }

    /// <summary>
    /// ~/.ride/secure-storage.json, a flat account → value object. The folder is created 700 and the
    /// file 600 before anything is written to it, so other users of the machine cannot read it.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private static class UserFileStore
    {
        /// <summary>
        /// Resolved again on each access from the user profile, e.g. /home/&lt;user&gt;/.ride.
        /// </summary>
        private static string DirectoryPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ride");

        private static string FilePath => Path.Combine(DirectoryPath, "secure-storage.json");

        /// <summary>
        /// An absent account gives null; a stored value that is not a JSON string makes GetValue
        /// throw.
        /// </summary>
        public static string? Read(string account)
        {
            lock (FileLock)
            {
                return Load()[account]?.GetValue<string>();
            }
        }

        public static void Write(string account, string value)
        {
            lock (FileLock)
            {
                var values = Load();
                // Adds the account or replaces its value; the whole file is rewritten even for one
                // change.
                values[account] = value;
                Save(values);
            }
        }

        public static void Delete(string account)
        {
            lock (FileLock)
            {
                var values = Load();
                // Saves only when the account existed, so deleting a missing account creates no
                // file or folder.
                if (values.Remove(account)) Save(values);
            }
        }

        private static JsonObject Load()
        {
            // A missing file reads as an empty store, and so does a file whose root is not a JSON
            // object; text that is not JSON makes Parse throw.
            if (!File.Exists(FilePath)) return new JsonObject();
            return JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject();
        }

        private static void Save(JsonObject values)
        {
            // The mode given here only applies when the folder is created, so the next call forces
            // 700 onto a folder that already existed with wider rights.
            Directory.CreateDirectory(DirectoryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(DirectoryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // Written to a private temp file and moved over the store, so a crash never leaves a
            // half-written store and the secrets are never briefly readable by others.
            var tempPath = FilePath + ".tmp";
            using (var stream = new FileStream(tempPath, new FileStreamOptions
                   {
                       Mode = FileMode.Create,
                       Access = FileAccess.Write,
                       UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                   }))
            {
                // The create mode only applies to a new file, so a .tmp left by an interrupted
                // save is forced back to 600 before any secret is written into it.
                File.SetUnixFileMode(tempPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                // The whole object is written in one piece as compact UTF-8 without a byte order
                // mark.
                stream.Write(Encoding.UTF8.GetBytes(values.ToJsonString()));
            }

            // Runs after the stream is disposed, so every byte has been written before the temp
            // file replaces the store.
            File.Move(tempPath, FilePath, overwrite: true);
        }
    }

    /// <summary>Generic credentials in the Windows Credential Manager, persisted for the local machine user.</summary>
    private static class WindowsCredentials
    {
        /// <summary>
        /// Win32 values of CRED_TYPE_GENERIC and CRED_PERSIST_LOCAL_MACHINE, and ERROR_NOT_FOUND,
        /// which CredRead and CredDelete report when no credential has the target.
        /// </summary>
        private const int CredTypeGeneric = 1;
        private const int CredPersistLocalMachine = 2;
        private const int ErrorNotFound = 1168;

        /// <summary>
        /// Mirrors the native CREDENTIALW layout field for field; reordering or dropping a field
        /// would shift every later offset and corrupt both reads and writes. Strings marshal as
        /// UTF-16 because of CharSet.Unicode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string? Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string? TargetAlias;
            public string? UserName;
        }

        /// <summary>
        /// SetLastError lets GetLastWin32Error return the failure code of CredRead, CredWrite and
        /// CredDelete; CredFree reports no error and is declared without it.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref Credential credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        /// <summary>
        /// The service name, a colon and the account, e.g. "&lt;service&gt;:u1:GiteaPassword", so
        /// every entry written here shares one prefix in Credential Manager.
        /// </summary>
        private static string Target(string account) => $"{ServiceName}:{account}";

        public static string? Read(string account)
        {
            // On failure, not-found gives null and any other code is thrown as Win32Exception.
            if (!CredRead(Target(account), CredTypeGeneric, 0, out var pointer))
            {
                var error = Marshal.GetLastWin32Error();
                if (error == ErrorNotFound) return null;
                throw new System.ComponentModel.Win32Exception(error);
            }

            try
            {
                // The blob size counts bytes of UTF-16 text with no terminator, so a 6-byte blob
                // is read as 3 characters; a size of 0 gives an empty string.
                var credential = Marshal.PtrToStructure<Credential>(pointer);
                return credential.CredentialBlobSize == 0
                    ? string.Empty
                    : Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
            }
            finally
            {
                // The buffer was allocated by CredRead and must go back through CredFree, even
                // when marshalling throws.
                CredFree(pointer);
            }
        }

        public static void Write(string account, string value)
        {
            // Copies the value into unmanaged UTF-16 memory for the blob; the finally block zeroes
            // it before freeing so the secret does not stay in released memory.
            var blob = Marshal.StringToCoTaskMemUni(value);
            try
            {
                // The blob size is in bytes without a terminator, e.g. "abc" gives 6.
                // Local-machine persistence keeps the credential beyond the logon session for this
                // user on this machine, and writing an existing target replaces it.
                var credential = new Credential
                {
                    Type = CredTypeGeneric,
                    TargetName = Target(account),
                    CredentialBlob = blob,
                    CredentialBlobSize = value.Length * 2,
                    Persist = CredPersistLocalMachine,
                    UserName = account
                };
                if (!CredWrite(ref credential, 0))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                Marshal.ZeroFreeCoTaskMemUnicode(blob);
            }
        }

        public static void Delete(string account)
        {
            // Not-found is ignored, so deleting an absent credential succeeds.
            if (!CredDelete(Target(account), CredTypeGeneric, 0))
            {
                var error = Marshal.GetLastWin32Error();
                if (error != ErrorNotFound) throw new System.ComponentModel.Win32Exception(error);
            }
        }
    }
}
