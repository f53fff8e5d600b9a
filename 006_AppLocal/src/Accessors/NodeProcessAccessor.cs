/*
 * Runs Node tooling for a project's react-app folder, using a Node install found under the user's
 * Tools folder: it prepares npm, npx and node command lines, installs dependencies, runs a
 * one-shot TypeScript check, streams a dev server run as events, starts Electron and renders
 * mermaid diagrams. A typical flow checks EnsureNodeToolsInstalled, asks NeedsInstall whether
 * node_modules is stale, goes through EnsureDependenciesInstalledAsync, then typechecks or calls
 * RunFrontendAsync. Installs for one directory are coalesced through the static SharedInstalls
 * map, so concurrent callers share one npm process. Each install process is also listed in
 * RunningInstalls so the process-exit handler can kill it. The in-flight install is parked behind
 * a renamed completion marker, and IsInterruptedInstall and NeedsInstall read that marker to
 * detect a half-written node_modules.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.BuildRun;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Local.Utilities;
using App.Local.Utilities.I18n;

namespace App.Local.Accessors
{
    /// <summary>
    /// Has no instance fields, so the three instance methods (RunNpxCommandAsync,
    /// InstallDependencies, TryRenderMermaidAsync) behave the same on any instance; all shared
    /// coordination lives in the static members below.
    /// </summary>
    public class NodeProcessAccessor
    {
        /// <summary>
        /// Matches CSI escape sequences such as ESC[32m or ESC[1;31m, which the child processes
        /// emit because FORCE_COLOR=1 is set in every prepared environment; every parser strips
        /// them first.
        /// </summary>
        private static readonly Regex AnsiRx = new Regex(@"\x1B\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);
        /// <summary>
        /// Captures an http or https URL up to the first whitespace, quote or angle bracket, so a
        /// URL quoted in a log line is cut before the closing quote.
        /// </summary>
        private static readonly Regex HttpUrlRx = new Regex(@"https?:\/\/[^\s""'<>]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Substrings (case-insensitive) that mark a successful build or reload; RunFrontendAsync
        /// uses them only to clear a previously reported error state, not to detect startup.
        /// </summary>
        private static readonly string[] SuccessMarkers = new[]
        {
            "Found 0 errors",
            "No issues found",
            "VITE v",
            "ready in",
            "compiled successfully",
            "hmr update",
            "build completed"
        };
        /// <summary>
        /// Matches lint-style rows that start with a non-space character and hold path:line:column
        /// followed by error or warning, for example "src/App.tsx:12:5  error  'x' is unused";
        /// indented continuation lines do not match.
        /// </summary>
        private static readonly Regex EslintRowRx = new Regex(
            @"^[^\s].*?:\d+:\d+\s+(error|warning)\b.*",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches a vite:checker plugin line that also names a TS code of 3 to 5 digits,
        /// "TypeScript error" or "problems found"; a plain plugin banner without these does not
        /// match.
        /// </summary>
        private static readonly Regex ViteCheckerRx = new Regex(
            @"\[plugin:\s*vite:checker\].*?(TS\d{3,5}|TypeScript error|problems found)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Anchored at the start (after optional spaces), so a phrase such as "compiling" only
        /// counts when it begins the line; a match starts a new build cycle in RunFrontendAsync.
        /// </summary>
        private static readonly Regex RecompileStartRx = new Regex(
            @"^\s*(file change detected|compiling|building|bundle|bundling|hmr update|vite v\d|restarting dev server)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Note that "hmr update" also matches RecompileStartRx and SuccessMarkers, so one HMR line
        /// both resets the cycle and can clear an error state.
        /// </summary>
        private static readonly Regex HotReloadLineRx = new Regex(
            @"hmr update",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Skips the audit and funding requests so an install only fetches packages; used by both
        /// the blocking and the async install.
        /// </summary>
        public const string NpmInstallArguments = "install --no-audit --no-fund";

        /// <summary>
        /// Upper bound for one coordinated install; InstallFromCleanStateAsync cancels the install
        /// after this and reports the minutes in its message.
        /// </summary>
        internal static readonly TimeSpan SharedInstallTimeLimit = TimeSpan.FromMinutes(20);
        /// <summary>
        /// File npm writes inside node_modules when an install finishes; its presence and timestamp
        /// are the record that node_modules is complete and how old it is.
        /// </summary>
        private const string CompletionMarker = ".package-lock.json";
        /// <summary>
        /// Name the completion marker is moved to while an install runs, so an install killed
        /// midway leaves node_modules without CompletionMarker and is later seen as interrupted.
        /// </summary>
        private const string ParkedCompletionMarker = CompletionMarker + ".studio-installing";

        /// <summary>
        /// One install per project directory. The pipeline runs and "Create Preview" both call
        /// into this accessor while the stage is optional; concurrent npm install runs into the
        /// same node_modules reliably fail with UV_HANDLE_CLOSING and EBUSY on Windows.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task<(bool Success, string Stdout, string Stderr)>>>
            SharedInstalls = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Install processes currently running, used as a set (the byte value is ignored) so the
        /// ProcessExit handler can kill their process trees.
        /// </summary>
        private static readonly ConcurrentDictionary<Process, byte> RunningInstalls = new();

        /// <summary>
        /// Cancelled when the host process exits; every coordinated install links its time limit to
        /// this token. Declared after RunningInstalls, whose contents the exit handler walks.
        /// </summary>
        private static readonly CancellationTokenSource AppLocalExiting = CreateExitSignal();

        /// <summary>
        /// Outcome of RunProcessAndCaptureAsync; Started is false when the process could not be
        /// launched, and ExitCode is -1 when the process had not exited after the final wait.
        /// </summary>
        private sealed class ProcResult
        {
            public bool Started { get; init; }
            public bool Completed { get; init; }
            public int ExitCode { get; init; }
            public string Stdout { get; init; } = string.Empty;
            public string Stderr { get; init; } = string.Empty;
        }

        /// <summary>
        /// Returns null or empty input unchanged, so callers that pass null get null back.
        /// </summary>
        private static string StripAnsi(string s)
           => string.IsNullOrEmpty(s) ? s : AnsiRx.Replace(s, "");

        /// <summary>
        /// Falls back to a Localizer built with LanguagePreference.ZhCn when the caller passes
        /// null, so every message lookup below has a localizer.
        /// </summary>
        private static ILocalizer ResolveLocalizer(ILocalizer localizer)
            => localizer ?? new Localizer(LanguagePreference.ZhCn);

        /// <summary>
        /// Finds the first URL in a log line that looks like the dev server address and returns it
        /// normalized; url is empty whenever the result is false.
        /// </summary>
        private static bool TryExtractFrontendUrl(string line, out string url)
        {
            url = string.Empty;
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            var cleanLine = StripAnsi(line).Trim();
            if (cleanLine.Length == 0)
            {
                return false;
            }

            var matches = HttpUrlRx.Matches(cleanLine);
            // Tries matches in order and returns on the first that parses as an absolute URI and
            // passes IsLikelyDevServerUrl; later URLs on the same line are ignored.
            foreach (Match match in matches)
            {
                var candidate = match.Value.TrimEnd('/', '\\');
                if (!Uri.TryCreate(candidate, UriKind.Absolute, out var parsed))
                {
                    continue;
                }

                if (!IsLikelyDevServerUrl(parsed, cleanLine))
                {
                    continue;
                }

                url = NormalizeFrontendUrl(parsed);
                return true;
            }

            return false;
        }

        private static bool IsLikelyDevServerUrl(Uri uri, string contextLine)
        {
            if (uri.IsLoopback)
            {
                return true;
            }

            if (string.Equals(uri.Host, "0.0.0.0", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var context = contextLine ?? string.Empty;
            // A "Local:" or "Network:" label accepts the URL, whatever its host.
            if (context.IndexOf("Local:", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (context.IndexOf("Network:", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Both words must appear in the same line; "ready" alone is too common in ordinary log
            // output.
            if (context.IndexOf("ready", StringComparison.OrdinalIgnoreCase) >= 0
                && context.IndexOf("dev server", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Reads one JSON line from the runner script and returns its message when the line has
        /// type "vite-error" and a non-blank string message.
        /// </summary>
        private static bool TryParseFrontendRunnerViteError(string jsonLine, out string message)
        {
            message = null;
            try
            {
                // Non-JSON input makes Parse throw, and a non-string "type" makes GetString throw;
                // both end in the catch, so a log line that merely starts with "{" just returns
                // false.
                using var doc = JsonDocument.Parse(jsonLine);
                var root = doc.RootElement;
                if (!root.TryGetProperty("type", out var typeProp))
                {
                    return false;
                }

                var type = typeProp.GetString();
                if (!string.Equals(type, "vite-error", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (!root.TryGetProperty("message", out var msgProp) || msgProp.ValueKind != JsonValueKind.String)
                {
                    return false;
                }

                message = msgProp.GetString() ?? string.Empty;
                message = message.Trim();
                if (string.IsNullOrWhiteSpace(message))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string NormalizeFrontendUrl(Uri uri)
        {
            var builder = new UriBuilder(uri);
            if (string.Equals(uri.Host, "0.0.0.0", StringComparison.OrdinalIgnoreCase))
            {
                builder.Host = "localhost";
            }

            var url = builder.Uri.ToString();
            return url.TrimEnd('/');
        }

        /// <summary>
        /// Reads one JSON line from the runner script; true only for type "started" with a
        /// non-blank string url, which is returned trimmed.
        /// </summary>
        private static bool TryParseFrontendRunnerStarted(string jsonLine, out string url)
        {
            url = null;
            try
            {
                using var doc = JsonDocument.Parse(jsonLine);
                var root = doc.RootElement;
                if (!root.TryGetProperty("type", out var typeProp))
                {
                    return false;
                }

                var type = typeProp.GetString();
                if (!string.Equals(type, "started", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (!root.TryGetProperty("url", out var urlProp) || urlProp.ValueKind != JsonValueKind.String)
                {
                    return false;
                }

                url = urlProp.GetString() ?? string.Empty;
                url = url.Trim();
                if (string.IsNullOrWhiteSpace(url))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Converts a runner line of type "diagnostics" into an event; returns null for any other
        /// type, a missing or non-array diagnostics field, or malformed JSON.
        /// </summary>
        private static FrontendTypeScriptDiagnosticsEvent TryParseTsDiagnosticsEvent(string jsonLine)
        {
            try
            {
                using var doc = JsonDocument.Parse(jsonLine);
                var root = doc.RootElement;
                if (!root.TryGetProperty("type", out var typeProp))
                {
                    return null;
                }

                var type = typeProp.GetString();
                if (!string.Equals(type, "diagnostics", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                if (!root.TryGetProperty("diagnostics", out var diagnosticsProp) || diagnosticsProp.ValueKind != JsonValueKind.Array)
                {
                    return null;
                }

                var diagnostics = new List<TypeScriptDiagnostic>();
                foreach (var item in diagnosticsProp.EnumerateArray())
                {
                    var file = item.TryGetProperty("filePath", out var filePathProp) && filePathProp.ValueKind == JsonValueKind.String
                        ? filePathProp.GetString()
                        : null;

                    // GetInt32 throws for a fractional or out-of-range number, and that lands in
                    // the outer catch, so the whole event becomes null rather than one entry being
                    // skipped.
                    int? line = item.TryGetProperty("line", out var lineProp) && lineProp.ValueKind == JsonValueKind.Number
                        ? lineProp.GetInt32()
                        : null;

                    int? column = item.TryGetProperty("column", out var colProp) && colProp.ValueKind == JsonValueKind.Number
                        ? colProp.GetInt32()
                        : null;

                    var code = item.TryGetProperty("code", out var codeProp) && codeProp.ValueKind == JsonValueKind.String
                        ? codeProp.GetString()
                        : null;

                    var category = item.TryGetProperty("category", out var categoryProp) && categoryProp.ValueKind == JsonValueKind.String
                        ? categoryProp.GetString()
                        : null;

                    var message = item.TryGetProperty("message", out var msgProp) && msgProp.ValueKind == JsonValueKind.String
                        ? msgProp.GetString() ?? string.Empty
                        : string.Empty;

                    // Entries without a message are dropped, so an array of only blank messages
                    // yields an event with zero diagnostics, which callers treat as a clean
                    // result.
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        diagnostics.Add(new TypeScriptDiagnostic
                        {
                            FilePath = file,
                            LineNumber = line,
                            ColumnNumber = column,
                            Code = code,
                            Category = category,
                            Message = message.Trim()
                        });
                    }
                }

                return new FrontendTypeScriptDiagnosticsEvent(diagnostics);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs the tsc-once-json.cjs script once in the react-app folder and returns the first
        /// diagnostics event it prints; Success means a diagnostics event arrived, not that the
        /// code is error-free.
        /// </summary>
        private static async Task<(bool Success, IReadOnlyList<TypeScriptDiagnostic> Diagnostics, string Stdout, string Stderr, string FailureDetail)>
            RunTypeScriptDiagnosticsOnceAsync(
                string reactAppDir,
                CancellationToken cancellationToken,
                ILocalizer localizer = null)
        {
            var resolvedLocalizer = ResolveLocalizer(localizer);
            var nodeScript = Path.Combine(AppContext.BaseDirectory, "Scripts", "tsc-once-json.cjs");
            if (!File.Exists(nodeScript))
            {
                return (false, null, string.Empty, string.Empty, "TypeScript diagnostics script not found: " + nodeScript);
            }

            // The raw localizer is passed on; GetToolsNodeExe resolves its own fallback through
            // ToolsNodeRoot.
            var nodeExe = GetToolsNodeExe(localizer);
            if (string.IsNullOrWhiteSpace(nodeExe))
            {
                return (false, null, string.Empty, string.Empty, resolvedLocalizer.T(LocalStringKey.Node_NodeExecutableNotFound));
            }

            if (!File.Exists(nodeExe))
            {
                return (false, null, string.Empty, string.Empty, string.Format(resolvedLocalizer.T(LocalStringKey.Node_NodeExecutableNotFound), nodeExe));
            }

            var psi = new ProcessStartInfo
            {
                FileName = nodeExe,
                Arguments = $"\"{nodeScript}\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                CreateNoWindow = true,
                WorkingDirectory = reactAppDir,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            // Puts the Tools Node directory first on PATH so any node or npm the script spawns
            // resolves to the same install as nodeExe.
            var toolsNpmDir = Path.GetDirectoryName(GetToolsNpmCmd(localizer)) ?? string.Empty;
            var existingPath = Environment.GetEnvironmentVariable("PATH");
            psi.Environment["PATH"] = string.IsNullOrEmpty(existingPath)
                ? toolsNpmDir
                : $"{toolsNpmDir}{Path.PathSeparator}{existingPath}";

            var stdoutLines = new List<string>();
            var stderrLines = new List<string>();
            // RunContinuationsAsynchronously keeps the awaiting code off the output-event thread
            // that calls TrySetResult.
            var diagTcs = new TaskCompletionSource<IReadOnlyList<TypeScriptDiagnostic>>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Called for both streams; keeps every cleaned non-empty line for the returned logs
            // and checks each one for a diagnostics event.
            void HandleLine(string raw, bool isError)
            {
                if (raw is null)
                {
                    return;
                }

                var cleaned = StripAnsi(raw).Trim();
                if (cleaned.Length == 0)
                {
                    return;
                }

                if (isError)
                {
                    stderrLines.Add(cleaned);
                }
                else
                {
                    stdoutLines.Add(cleaned);
                }

                var ev = TryParseTsDiagnosticsEvent(cleaned);
                if (ev != null)
                {
                    // TrySetResult ignores later calls, so only the first diagnostics event
                    // printed counts.
                    diagTcs.TrySetResult(ev.Diagnostics);
                }
            }

            using var process = new Process
            {
                StartInfo = psi,
                EnableRaisingEvents = true
            };

            IDisposable job = null;
            try
            {
                if (!process.Start())
                {
                    return (false, null, string.Empty, string.Empty, "Failed to start TypeScript diagnostics process.");
                }

                // Attaches the process to a job where supported right after start, so a launched
                // child tree can be tied to this process.
                job = ProcessUtilities.AttachJobIfSupported(process);

                process.OutputDataReceived += (_, e) => HandleLine(e.Data, isError: false);
                process.ErrorDataReceived += (_, e) => HandleLine(e.Data, isError: true);

                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Cancellation makes this throw; the finally still stops the readers and disposes
                // the job before the exception leaves the method.
                await process.WaitForExitAsync(cancellationToken);

                // The process ended; a completed TaskCompletionSource means the script printed a
                // diagnostics line before exiting.
                if (diagTcs.Task.IsCompleted)
                {
                    var diag = await diagTcs.Task;
                    return (
                        true,
                        diag,
                        string.Join("\n", stdoutLines),
                        string.Join("\n", stderrLines),
                        null);
                }

                var stdoutCombined = string.Join("\n", stdoutLines);
                var stderrCombined = string.Join("\n", stderrLines);
                return (false, null, stdoutCombined, stderrCombined, "TypeScript diagnostics process exited without producing diagnostics.");
            }
            finally
            {
                // Each cleanup step has its own try, so a failure in one, such as cancelling a
                // reader that never began, does not skip the job disposal.
                try { process.CancelOutputRead(); } catch { }
                try { process.CancelErrorRead(); } catch { }
                try { job?.Dispose(); } catch { }
            }
        }


        /// <summary>
        /// Spawns the dev server, streams parsed events, and makes sure it
        /// dies with the parent (job/pgid) or when the caller cancels.
        /// </summary>
        public static async IAsyncEnumerable<RunFrontendOutputEvent> RunFrontendAsync(
            string projectRootPath,
            string backendBaseUrl,
            [EnumeratorCancellation] CancellationToken cancellationToken,
            ILocalizer localizer = null,
            IDictionary<string, string> extraViteEnv = null)
        {
            // A missing Node or npm is reported as a single event and the stream ends; nothing is
            // started.
            var toolsError = EnsureNodeToolsInstalled(localizer);
            if (toolsError is not null)
            {
                yield return toolsError;
                yield break;
            }

            var reactAppDir = Path.Combine(projectRootPath, "react-app");
            var vitApiBaseUrl = backendBaseUrl?.TrimEnd('/') ?? string.Empty;

            // 先構建基礎環境變數集
            var baseEnv = new Dictionary<string, string>
            {
                { "VITE_API_URL", vitApiBaseUrl },
            };
            // Copies every VITE_ variable from this process's environment, so the dev server sees
            // the same overrides the host was started with.
            foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
            {
                if (entry.Key is string k && k.StartsWith("VITE_", StringComparison.OrdinalIgnoreCase))
                {
                    if (entry.Value is string v)
                    {
                        baseEnv[k] = v;
                    }
                }
            }

            if (extraViteEnv != null)
            {
                foreach (var kv in extraViteEnv)
                {
                    baseEnv[kv.Key] = kv.Value;
                }
            }

            // Set again last so that neither an inherited VITE_API_URL nor extraViteEnv can
            // replace the backend URL.
            baseEnv["VITE_API_URL"] = vitApiBaseUrl;

            // Announces the install before it starts, since an install can take minutes; the
            // shared install may already be running for another caller, in which case this call
            // waits for it.
            if (NeedsInstall(reactAppDir, out var installReason, localizer))
            {
                yield return new FrontendDependenciesInstallingEvent(installReason);

                var installResult = await EnsureDependenciesInstalledAsync(reactAppDir, cancellationToken);
                if (!installResult.Success)
                {
                    var detailed = string.Format(
                        ResolveLocalizer(localizer).T(LocalStringKey.Node_NpmInstallFailedDetailed),
                        installReason,
                        installResult.Stdout,
                        installResult.Stderr);
                    yield return new FrontendDependenciesInstallFailedEvent(detailed.Trim());
                    yield break;
                }
            }

            // This check runs after any install, so a missing runner script throws only once
            // dependencies are in place.
            var runnerScript = Path.Combine(AppContext.BaseDirectory, "Scripts", "frontend-runner.cjs");
            if (!File.Exists(runnerScript))
                throw new FileNotFoundException("frontend-runner script not found at " + runnerScript);

            // Tag the run so orphan scans can match node.exe/cmd.exe command lines,
            // which do not include culture-dependent directory strings.
            var runMarker = ProcessUtilities.CreateProjectRunMarker(projectRootPath);
            // Environment, PATH and the run marker argument come from PrepareNodeScriptPsi; on
            // Windows the runner is started through cmd.exe.
            var psi = PrepareNodeScriptPsi(runnerScript, reactAppDir, baseEnv, localizer, runMarker);
            using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };

            IDisposable job = null;
            var outputLines = new List<string>();
            // Set once the runner reports its started URL; before that, npm and shell failure
            // lines are turned into build errors, afterwards HMR lines become hot-reload events.
            var sawReady = false;
            string startUrl = null;
            // True while the run is in an error state; a later success marker turns it back with a
            // cleared event.
            var seenMetroErrors = false;
            // Prevents a second cleared event for the same build cycle; reset to false whenever a
            // recompile line starts a new cycle.
            var readyErrorSent = false;
            // Checker and lint rows of the current cycle; cleared on recompile or success and
            // returned as one batch event only when the run ends.
            var cycleErrors = new List<FrontendBuildErrorEvent>();
            // Events built inside the finally block, where C# does not allow yield return; they
            // are yielded after it.
            var emittedEvents = new List<RunFrontendOutputEvent>();
            var exitCode = -1;
            string exitNotes = null;

            void rememberError(string message, string file, int? line, int? column, string code)
            {
                cycleErrors.Add(new FrontendBuildErrorEvent(message, file, line, column, code));
            }

            // Copies and empties cycleErrors so the returned batch cannot change afterwards.
            FrontendBuildErrorBatchEvent flushCycleErrorBatch()
            {
                var snapshot = cycleErrors.ToArray();
                cycleErrors.Clear();
                return new FrontendBuildErrorBatchEvent(snapshot);
            }

            // Output events arrive on other threads, hence the lock; stdout and stderr go into one
            // list so their lines keep roughly the order they arrived in.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    lock (outputLines)
                    {
                        outputLines.Add(e.Data);
                    }
                }
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    lock (outputLines)
                    {
                        outputLines.Add(e.Data);
                    }
                }
            };

            // The job is attached before any event is yielded, so a caller that stops enumerating
            // at once still leaves a process tied to the job.
            process.Start();
            job = ProcessUtilities.AttachJobIfSupported(process);

            // Yielded before reading begins; output written meanwhile waits in the pipe and is
            // read once BeginOutputReadLine runs.
            yield return new FrontendProcessStartedEvent(process.Id);

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            try
            {
                // Polls every 40 ms; each pass takes a snapshot of the queued lines under the lock
                // so the handlers are never blocked while lines are parsed and yielded.
                while (!process.HasExited && !cancellationToken.IsCancellationRequested)
                {
                    List<string> batch;
                    lock (outputLines)
                    {
                        batch = new List<string>(outputLines);

                        outputLines.Clear();
                    }

                    foreach (var line in batch)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        var cleanedLine = StripAnsi(line);
                        if (string.IsNullOrWhiteSpace(cleanedLine))
                        {
                            continue;
                        }

                        // Runner JSON events are tried first; a line that starts with "{" but
                        // matches none of them falls through to the text rules below.
                        if (cleanedLine.StartsWith("{", StringComparison.OrdinalIgnoreCase))
                        {
                            if (TryParseFrontendRunnerStarted(cleanedLine, out var startedUrl))
                            {
                                startUrl = startedUrl;
                                yield return new FrontendStartedEvent(startUrl);
                                sawReady = true;
                                continue;
                            }

                            // The vite error is yielded straight away instead of going into the
                            // cycle batch.
                            if (TryParseFrontendRunnerViteError(cleanedLine, out var viteErrMsg)
                                && !string.IsNullOrWhiteSpace(viteErrMsg))
                            {
                                yield return new FrontendBuildErrorEvent(viteErrMsg, null, null, null, null);
                                seenMetroErrors = true;
                                continue;
                            }

                            var tsEvent = TryParseTsDiagnosticsEvent(cleanedLine);
                            if (tsEvent != null)
                            {
                                yield return tsEvent;
                                // An empty diagnostics event ends the error state at once, without
                                // waiting for a success marker.
                                seenMetroErrors = tsEvent.Diagnostics.Count != 0;
                                continue;
                            }
                        }

                        // A new build cycle drops the previous cycle's remembered errors and
                        // allows one more cleared event.
                        if (RecompileStartRx.IsMatch(cleanedLine))
                        {
                            cycleErrors.Clear();
                            readyErrorSent = false;
                        }

                        // Example: "hmr update /src/App.tsx" after startup yields a hot-reload
                        // event; since it also hit RecompileStartRx above, a success marker check
                        // below may then clear an earlier error.
                        if (sawReady && HotReloadLineRx.IsMatch(cleanedLine))
                        {
                            yield return new FrontendHotReloadingEvent(cleanedLine.Trim());
                        }

                        // These startup failures are checked only before the runner reports
                        // started, since after startup the same text can appear in ordinary
                        // application output.
                        if (!sawReady)
                        {
                            if (cleanedLine.IndexOf("Missing script: dev", StringComparison.OrdinalIgnoreCase) >= 0
                                || cleanedLine.IndexOf("ERR! Missing script: \"dev\"", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                yield return new FrontendBuildErrorEvent("package.json is missing a \"dev\" script.", null, null, null, null);
                                seenMetroErrors = true;
                                continue;
                            }

                            if (cleanedLine.IndexOf("command not found", StringComparison.OrdinalIgnoreCase) >= 0
                                || cleanedLine.IndexOf("is not recognized as an internal or external command", StringComparison.OrdinalIgnoreCase) >= 0
                                || cleanedLine.IndexOf("Cannot find module", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                yield return new FrontendBuildErrorEvent("Startup command failed: " + cleanedLine, null, null, null, null);
                                seenMetroErrors = true;
                                continue;
                            }

                            if (cleanedLine.StartsWith("npm ERR!", StringComparison.OrdinalIgnoreCase))
                            {
                                yield return new FrontendBuildErrorEvent(cleanedLine, null, null, null, null);
                                seenMetroErrors = true;
                                continue;
                            }
                        }

                        // Checker and lint rows are remembered and not logged, so they leave the
                        // stream through the final batch rather than as log events.
                        if (ViteCheckerRx.IsMatch(cleanedLine))
                        {
                            seenMetroErrors = true;
                            rememberError(cleanedLine.Trim(), null, null, null, null);
                            continue;
                        }

                        if (EslintRowRx.IsMatch(cleanedLine))
                        {
                            seenMetroErrors = true;
                            rememberError(cleanedLine.Trim(), null, null, null, null);
                            continue;
                        }

                        // Example: an ESLint row sets seenMetroErrors; a later "compiled
                        // successfully" line clears the batch, yields an empty batch and a cleared
                        // event, and sets readyErrorSent so further success lines stay silent
                        // until the next recompile.
                        if (seenMetroErrors && !readyErrorSent
                            && SuccessMarkers.Any(m => cleanedLine.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            cycleErrors.Clear();
                            yield return new FrontendBuildErrorBatchEvent(Array.Empty<FrontendBuildErrorEvent>());
                            yield return new FrontendBuildClearedEvent("Build fixed");
                            seenMetroErrors = false;
                            readyErrorSent = true;
                        }

                        // Every line that reaches here is also yielded as a plain log line,
                        // including lines that just triggered a clear or hot-reload event.
                        yield return new FrontendRunningLogEvent(cleanedLine);

                    }

                    // On cancellation Task.Delay throws OperationCanceledException; the finally
                    // still runs its cleanup, but the exception leaves the iterator.
                    await Task.Delay(40, cancellationToken);
                }
            }
            finally
            {
                // Gives the process up to half a second to exit by itself; with the token already
                // cancelled, Delay throws at once and the catch swallows it.
                if (!process.HasExited && cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(500, cancellationToken);
                    }
                    catch { }
                }

                // Reading stops before the kill, so lines printed during shutdown are not
                // captured.
                try { process.CancelOutputRead(); } catch { }
                try { process.CancelErrorRead(); } catch { }
                try { job?.Dispose(); } catch { }

                // Kills the whole tree, since on Windows the node process runs under cmd.exe and
                // may have child processes of its own.
                if (!process.HasExited)
                {
                    ProcessUtilities.KillProcessTree(process);
                    try
                    {
                        process.WaitForExit(1500);
                    }
                    catch { }
                }

                // Takes whatever the handlers queued after the last loop pass, so trailing output
                // is not lost.
                List<string> finalBatch;
                lock (outputLines)
                {
                    finalBatch = new List<string>(outputLines);

                    outputLines.Clear();
                }

                // Any remembered checker or lint rows go out as one batch ahead of the trailing
                // log lines.
                if (cycleErrors.Count > 0)
                {
                    emittedEvents.Add(flushCycleErrorBatch());
                }

                // Trailing lines are only ANSI-stripped and not parsed, so they surface as plain
                // log events.
                foreach (var raw in finalBatch)
                {
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        emittedEvents.Add(new FrontendRunningLogEvent(StripAnsi(raw)));

                    }
                }

                // -1 with a note marks a process that had not exited after the kill and the 1.5
                // second wait.
                exitCode = process.HasExited ? process.ExitCode : -1;
                exitNotes = process.HasExited ? null : (cancellationToken.IsCancellationRequested ? "Terminated by cancellation (resisted kill)" : "Process still running");
            }

            // Yields only when the loop ended without an exception, that is after the process
            // exited or cancellation was seen at the loop check.
            foreach (var item in emittedEvents)
            {
                yield return item;
            }

            yield return new FrontendTerminatedEvent(exitCode, exitNotes);
        }

        /// <summary>
        /// Installs dependencies when needed and then runs one TypeScript check; Success is true
        /// only when the check returns zero diagnostics, so warnings alone also give false.
        /// </summary>
        public static async Task<FrontendTypecheckResult> EnsureDependenciesAndTypecheckAsync(
            string projectRootPath,
            CancellationToken cancellationToken = default,
            ILocalizer localizer = null)
        {
            var resolvedLocalizer = ResolveLocalizer(localizer);
            var toolsError = EnsureNodeToolsInstalled(localizer);
            if (toolsError is not null)
            {
                return new FrontendTypecheckResult
                {
                    Success = false,
                    Diagnostics = new[]
                    {
                        new TypeScriptDiagnostic
                        {
                            Category = ErrorSeverity.Error.ToString(),
                            Message = toolsError.Details
                        }
                    }
                };
            }

            var reactAppDir = Path.Combine(projectRootPath, "react-app");
            // reactAppDir is the combined path, so the blank test only applies if Path.Combine
            // yields blank; the existence check carries the real precondition.
            if (string.IsNullOrWhiteSpace(reactAppDir) || !Directory.Exists(reactAppDir))
            {
                return new FrontendTypecheckResult
                {
                    Success = false,
                    Diagnostics = new[]
                    {
                        new TypeScriptDiagnostic
                        {
                            Category = ErrorSeverity.Error.ToString(),
                            Message = string.Format(resolvedLocalizer.T(LocalStringKey.Node_FrontendDirectoryNotFound), reactAppDir)
                        }
                    }
                };
            }

            if (NeedsInstall(reactAppDir, out var installReason, localizer))
            {
                // afterRunningInstall false joins an install already in progress for this folder
                // instead of starting another after it.
                var install = await EnsureDependenciesInstalledAsync(reactAppDir, cancellationToken, afterRunningInstall: false);
                if (!install.Success)
                {
                    return new FrontendTypecheckResult
                    {
                        Success = false,
                        Diagnostics = new[]
                        {
                            new TypeScriptDiagnostic
                            {
                                Category = ErrorSeverity.Error.ToString(),
                                Message = string.Format(resolvedLocalizer.T(LocalStringKey.Node_NpmInstallFailedReason), installReason)
                            }
                        },
                        Stdout = install.Stdout,
                        Stderr = install.Stderr
                    };
                }
            }

            var diagEx = await RunTypeScriptDiagnosticsOnceAsync(
                reactAppDir: reactAppDir,
                cancellationToken: cancellationToken,
                localizer: localizer);

            // A script or process failure becomes one error diagnostic carrying FailureDetail, or
            // a generic see-output message when there is none.
            if (!diagEx.Success || diagEx.Diagnostics == null)
            {
                return new FrontendTypecheckResult
                {
                    Success = false,
                    Diagnostics = new[]
                    {
                        new TypeScriptDiagnostic
                        {
                            Category = ErrorSeverity.Error.ToString(),
                            Message = string.IsNullOrWhiteSpace(diagEx.FailureDetail)
                                ? resolvedLocalizer.T(LocalStringKey.Node_TypecheckFailedSeeOutput)
                                : diagEx.FailureDetail
                        }
                    },
                    Stdout = StripAnsi(diagEx.Stdout),
                    Stderr = StripAnsi(diagEx.Stderr)
                };
            }

            if (diagEx.Diagnostics.Count == 0)
            {
                return new FrontendTypecheckResult
                {
                    Success = true,
                    Stdout = StripAnsi(diagEx.Stdout),
                    Stderr = StripAnsi(diagEx.Stderr)
                };
            }

            // File paths are made relative to react-app, so "C:\p\react-app\src\App.tsx" becomes
            // "src\App.tsx".
            var mapped = diagEx.Diagnostics
                .Where(d => !string.IsNullOrWhiteSpace(d.Message))
                .Select(d => new TypeScriptDiagnostic
                {
                    FilePath = ToRelativePath(d.FilePath, reactAppDir),
                    LineNumber = d.LineNumber,
                    ColumnNumber = d.ColumnNumber,
                    Code = d.Code,
                    Category = d.Category,
                    Message = d.Message.Trim()
                })
                .ToList();

            return new FrontendTypecheckResult
            {
                Success = false,
                Diagnostics = mapped,
                Stdout = StripAnsi(diagEx.Stdout),
                Stderr = StripAnsi(diagEx.Stderr)
            };
        }



        /// <summary>
        /// Returns the input unchanged for blank paths or when GetRelativePath throws.
        /// </summary>
        private static string ToRelativePath(string filePath, string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return filePath;
            }

            try
            {
                return Path.GetRelativePath(baseDirectory, filePath);
            }
            catch
            {
                return filePath;
            }
        }

        /// <summary>
        /// Builds an npm start info using the Tools npm; unlike the node-script variant it passes
        /// no localizer, so ToolsNodeRoot errors use the fallback localizer.
        /// </summary>
        protected static ProcessStartInfo PrepareNpmPsi(string arguments, string workingDirectory, IDictionary<string, string> extraEnv = null)
        {
            var npmCmd = GetToolsNpmCmd();
            var nodeBin = Path.GetDirectoryName(npmCmd) ?? "";

            var psi = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            // npm.cmd is a batch file, which needs cmd.exe when UseShellExecute is false. /d skips
            // AutoRun commands, and /s with /c strips only the outer pair of quotes, keeping the
            // quoted path with spaces intact.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                psi.FileName = "cmd.exe";
                psi.Arguments = $"/d /s /c \"\"{npmCmd}\" {arguments}\"";
            }
            else
            {
                psi.FileName = npmCmd;
                psi.Arguments = arguments;
            }

            // Puts the Tools Node directory first on PATH so npm and lifecycle scripts find the
            // matching node.
            var existingPath = Environment.GetEnvironmentVariable("PATH");
            psi.Environment["PATH"] = string.IsNullOrEmpty(existingPath)
                ? nodeBin
                : $"{nodeBin}{Path.PathSeparator}{existingPath}";

            if (extraEnv != null)
            {
                foreach (var kv in extraEnv)
                {
                    psi.Environment[kv.Key] = kv.Value;
                }
            }

            // Applied after extraEnv, so callers cannot turn colour off; the output is later run
            // through StripAnsi.
            psi.Environment["FORCE_COLOR"] = "1";

            return psi;
        }

        /// <summary>
        /// Builds a start info that runs a script with the Tools node, optionally tagged with a run
        /// marker argument; the PATH and FORCE_COLOR handling matches PrepareNpmPsi.
        /// </summary>
        protected static ProcessStartInfo PrepareNodeScriptPsi(
            string scriptPath,
            string workingDirectory,
            IDictionary<string, string> extraEnv = null,
            ILocalizer localizer = null,
            string processMarker = null)
        {
            var nodeExePath = GetToolsNodeExe(localizer);
            var toolsNpmDir = Path.GetDirectoryName(GetToolsNpmCmd(localizer)) ?? string.Empty;

            var psi = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            // An empty string when no marker is given; otherwise it starts with a space so it can
            // follow the closing quote of the script path directly.
            var markerArgument = FormatProcessMarkerArgument(processMarker);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                psi.FileName = "cmd.exe";
                // Example on Windows with marker "abc-123": cmd.exe /d /s /c ""<node>" "<script>"
                // --ride-run-marker=abc-123".
                psi.Arguments = $"/d /s /c \"\"{nodeExePath}\" \"{scriptPath}\"{markerArgument}\"";
            }
            else
            {
                psi.FileName = nodeExePath;
                psi.Arguments = $"\"{scriptPath}\"{markerArgument}";
            }

            var existingPath = Environment.GetEnvironmentVariable("PATH");
            psi.Environment["PATH"] = string.IsNullOrEmpty(existingPath)
                ? toolsNpmDir
                : $"{toolsNpmDir}{Path.PathSeparator}{existingPath}";

            if (extraEnv != null)
            {
                foreach (var kv in extraEnv)
                {
                    psi.Environment[kv.Key] = kv.Value;
                }
            }

            psi.Environment["FORCE_COLOR"] = "1";

            return psi;
        }

        /// <summary>
        /// A stable, unusual token appended as the final argument of every node
        /// start command. It identifies this project run's process tree in
        /// command lines, which is the only reliable way to match the node.exe/
        /// cmd.exe tree (its CommandLine does not repeat the directory path in a
        /// culture-dependent form).
        /// </summary>
        private static string FormatProcessMarkerArgument(string processMarker)
        {
            if (string.IsNullOrWhiteSpace(processMarker))
            {
                return string.Empty;
            }

            // Only letters, digits and dashes pass, so the marker cannot add quotes, spaces or
            // shell metacharacters to the command line.
            if (!Regex.IsMatch(processMarker, "^[a-zA-Z0-9-]+$"))
            {
                throw new ArgumentException("Process marker contains unsupported characters.", nameof(processMarker));
            }

            return " --ride-run-marker=" + processMarker;
        }

        /// <summary>
        /// Runs npx (same Node bin directory as npm from Tools), for one-off tools such as
        /// mermaid-cli invoked via -y @mermaid-js/mermaid-cli.
        /// </summary>
        protected static ProcessStartInfo PrepareNpxPsi(string arguments, string workingDirectory, IDictionary<string, string> extraEnv = null)
        {
            var npmCmd = GetToolsNpmCmd();
            var nodeBin = Path.GetDirectoryName(npmCmd) ?? "";
            // npx is taken from the same directory as npm, with the .cmd extension on Windows.
            var npxPath = Path.Combine(nodeBin, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "npx.cmd" : "npx");

            var psi = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            // Same cmd.exe wrapping as for npm, because npx.cmd is a batch file too.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                psi.FileName = "cmd.exe";
                psi.Arguments = $"/d /s /c \"\"{npxPath}\" {arguments}\"";
            }
            else
            {
                psi.FileName = npxPath;
                psi.Arguments = arguments;
            }

            var existingPath = Environment.GetEnvironmentVariable("PATH");
            psi.Environment["PATH"] = string.IsNullOrEmpty(existingPath)
                ? nodeBin
                : $"{nodeBin}{Path.PathSeparator}{existingPath}";

            if (extraEnv != null)
            {
                foreach (var kv in extraEnv)
                {
                    psi.Environment[kv.Key] = kv.Value;
                }
            }

            psi.Environment["FORCE_COLOR"] = "1";

            return psi;
        }
        /// <summary>
        /// Runs a prepared process to completion while buffering all output; cancellation kills the
        /// process tree instead of leaving it running.
        /// </summary>
        private static async Task<ProcResult> RunProcessAndCaptureAsync(
            ProcessStartInfo psi,
            CancellationToken cancellationToken)
        {
            using var p = new System.Diagnostics.Process
            {
                StartInfo = psi
            };

            var stdout = new System.Text.StringBuilder();
            var stderr = new System.Text.StringBuilder();

            // Redirection is forced on, since the output handlers below depend on it.
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;

            try
            {
                // A false return or an exception from Start both become Started = false.
                if (!p.Start())
                {
                    return new ProcResult { Started = false, Completed = false };
                }
            }
            catch
            {
                return new ProcResult { Started = false, Completed = false };
            }

            // Handlers are attached after Start but before reading begins, which is the order the
            // asynchronous read API needs.
            p.OutputDataReceived += (_, e) => { if (e.Data != null) { stdout.AppendLine(e.Data); } };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) { stderr.AppendLine(e.Data); } };

            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            try
            {
                while (!p.HasExited)
                {
                    // A token cancelled before the next delay is handled here by killing the tree
                    // and leaving the loop.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            ProcessUtilities.KillProcessTree(p);
                            break;
                        }
                        catch { break; }
                    }
                    // A token cancelled during the delay throws, which the
                    // OperationCanceledException catch handles the same way.
                    await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                try
                {
                    if (!p.HasExited)
                    {
                        ProcessUtilities.KillProcessTree(p);
                    }
                }
                catch { }
            }
            catch
            {
            }

            try
            {
                // Gives the killed or exiting process up to two seconds so ExitCode can be read.
                p.WaitForExit(2000);
            }
            catch { }

            // Completed is true even after a kill; ExitCode -1 tells that the process was still
            // running after the final wait.
            return new ProcResult
            {
                Started = true,
                Completed = true,
                ExitCode = p.HasExited ? p.ExitCode : -1,
                Stdout = stdout.ToString(),
                Stderr = stderr.ToString(),
            };
        }

        /// <summary>
        /// Starts Electron from react-app's node_modules with ELECTRON_START_URL set and returns
        /// the process and its job; the caller owns both, and cancelling the token kills the tree
        /// and disposes the job.
        /// </summary>
        public static (Process Process, IDisposable Job) StartElectronAsync(
            string reactAppDir,
            string electronStartUrl,
            ILocalizer localizer,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(reactAppDir))
            {
                throw new ArgumentException("reactAppDir is required", nameof(reactAppDir));
            }

            if (string.IsNullOrWhiteSpace(electronStartUrl))
            {
                throw new ArgumentException("electronStartUrl is required", nameof(electronStartUrl));
            }

            var toolsNpmDir = Path.GetDirectoryName(GetToolsNpmCmd(localizer)) ?? string.Empty;
            // Uses the project-local Electron shim, so it exists only after dependencies have been
            // installed.
            var electronExePath = Path.Combine(reactAppDir, "node_modules", ".bin",
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "electron.cmd" : "electron");

            if (!File.Exists(electronExePath))
            {
                throw new FileNotFoundException("Electron executable not found at " + electronExePath + ". Run npm install in react-app.");
            }

            ProcessStartInfo psi;
            // The Windows shim is a .cmd file and is started through cmd.exe; "." makes Electron
            // load the app from the working directory.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/d /s /c \"\"" + electronExePath + "\" .\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = false,
                    CreateNoWindow = true,
                    WorkingDirectory = reactAppDir,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
            }
            else
            {
                psi = new ProcessStartInfo
                {
                    FileName = electronExePath,
                    Arguments = ".",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = false,
                    CreateNoWindow = true,
                    WorkingDirectory = reactAppDir,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
            }

            var existingPath = Environment.GetEnvironmentVariable("PATH");
            psi.Environment["PATH"] = string.IsNullOrEmpty(existingPath)
                ? toolsNpmDir
                : $"{toolsNpmDir}{Path.PathSeparator}{existingPath}";

            psi.Environment["ELECTRON_START_URL"] = electronStartUrl;
            psi.Environment["FORCE_COLOR"] = "1";

            var process = new System.Diagnostics.Process { StartInfo = psi, EnableRaisingEvents = true };
            process.Start();

            var job = ProcessUtilities.AttachJobIfSupported(process);

            // The token is the only built-in way to stop the tree; a token that is already
            // cancelled runs this callback at once, inside Register.
            cancellationToken.Register(() =>
            {
                try
                {
                    ProcessUtilities.KillProcessTree(process);
                }
                catch
                {
                }

                try
                {
                    job?.Dispose();
                }
                catch
                {
                }
            });

            // Drain stdout/stderr so the child does not block when the pipe buffer fills.
            try { process.BeginOutputReadLine(); } catch { }
            try { process.BeginErrorReadLine(); } catch { }

            return (process, job);
        }

        /// <summary>
        /// Returns null when both Node and npm exist under the Tools root, otherwise an event
        /// naming the missing path; a missing Tools root throws from ToolsNodeRoot instead of
        /// giving an event.
        /// </summary>
        internal static FrontendToolsNotInstalledEvent EnsureNodeToolsInstalled(ILocalizer localizer = null)
        {
            var resolvedLocalizer = ResolveLocalizer(localizer);
            var nodePath = GetToolsNodeExe(localizer);
            if (!File.Exists(nodePath))
            {
                return new FrontendToolsNotInstalledEvent(
                    string.Format(resolvedLocalizer.T(LocalStringKey.Node_NodeExecutableNotFound), nodePath));
            }

            var npmPath = GetToolsNpmCmd(localizer);
            if (!File.Exists(npmPath))
            {
                return new FrontendToolsNotInstalledEvent(
                    string.Format(resolvedLocalizer.T(LocalStringKey.Node_NpmExecutableNotFound), npmPath));
            }

            return null;
        }


        /// <summary>
        /// Blocking install outside the shared coordination; it reads all of stdout, then all of
        /// stderr, then waits for exit, and success means exit code 0.
        /// </summary>
        protected static (bool Success, string Stdout, string Stderr) RunNpmInstall(string reactAppDirectory)
        {
            var npm = PrepareNpmPsi(NpmInstallArguments, reactAppDirectory);
            var psi = npm;
            using var proc = new Process { StartInfo = psi };
            proc.Start();
            var outText = proc.StandardOutput.ReadToEnd();
            var errText = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            return (proc.ExitCode == 0, outText, errText);
        }

        /// <summary>
        /// The install used by the shared coordinator; the token passed in is the coordinator's
        /// linked time-limit and app-exit token.
        /// </summary>
        internal static async Task<(bool Success, string Stdout, string Stderr)> RunNpmInstallAsync(string reactAppDirectory, CancellationToken cancellationToken)
        {
            var psi = PrepareNpmPsi(NpmInstallArguments, reactAppDirectory);

            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;

            using var proc = new System.Diagnostics.Process { StartInfo = psi, EnableRaisingEvents = true };

            var stdOut = new StringBuilder();
            var stdErr = new StringBuilder();

            proc.OutputDataReceived += (_, e) => { if (e.Data != null) { stdOut.AppendLine(e.Data); } };
            proc.ErrorDataReceived += (_, e) => { if (e.Data != null) { stdErr.AppendLine(e.Data); } };
            try
            {
                proc.Start();
            }
            catch (Exception ex)
            {
                return (false, string.Empty, ex.Message);
            }

            // The job is disposed in the outer finally, after the process has exited or been
            // killed.
            var job = ProcessUtilities.AttachJobIfSupported(proc);

            try
            {
                // Registered only while the install runs, so the ProcessExit handler can reach it.
                RunningInstalls.TryAdd(proc, 0);

                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                try
                {
                    await proc.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // The install is tied to this project/pipeline run. Do not leave
                    // npm, lifecycle scripts, and their descendants running after the
                    // user closes the app or cancels the pipeline.
                    try
                    {
                        if (!proc.HasExited)
                        {
                            // CloseMainWindow is a gentle request first; the tree kill then stops
                            // npm and any lifecycle scripts it started.
                            try { proc.CloseMainWindow(); } catch { }
                            try { ProcessUtilities.KillProcessTree(proc); } catch { }
                        }
                    }
                    catch { }

                    // Rethrown so InstallFromCleanStateAsync can tell a timeout from app exit and
                    // report it.
                    throw;
                }
                finally
                {
                    RunningInstalls.TryRemove(proc, out _);
                }
                // The exit code is read after WaitForExitAsync finished, so the process has exited
                // here.
                return (proc.ExitCode == 0, stdOut.ToString(), stdErr.ToString());
            }
            finally
            {
                job?.Dispose();
            }
        }

        /// <summary>
        /// Runs once while the static fields are initialized; the ProcessExit handler cancels the
        /// token and also kills each running install tree itself, because the awaiting code may not
        /// run again during shutdown.
        /// </summary>
        private static CancellationTokenSource CreateExitSignal()
        {
            var exiting = new CancellationTokenSource();
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                exiting.Cancel();
                // Enumerating ConcurrentDictionary keys gives a snapshot, so installs removed
                // meanwhile do not break the loop.
                foreach (var process in RunningInstalls.Keys)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            ProcessUtilities.KillProcessTree(process);
                        }
                    }
                    catch { }
                }
            };
            return exiting;
        }

        /// <summary>
        /// Public entry with the real npm install and the 20-minute limit; the internal overload
        /// takes the install function and limit as parameters.
        /// </summary>
        public static Task<(bool Success, string Stdout, string Stderr)> EnsureDependenciesInstalledAsync(
            string reactAppDirectory, CancellationToken cancellationToken, bool afterRunningInstall = false)
            => EnsureDependenciesInstalledAsync(reactAppDirectory, cancellationToken,
                RunNpmInstallAsync, SharedInstallTimeLimit, afterRunningInstall);

        /// <summary>
        /// Makes every caller for one folder share one install task. The caller's token only ends
        /// this caller's wait; the install keeps running for the others under its own limit.
        /// </summary>
        internal static async Task<(bool Success, string Stdout, string Stderr)> EnsureDependenciesInstalledAsync(
            string reactAppDirectory,
            CancellationToken cancellationToken,
            Func<string, CancellationToken, Task<(bool Success, string Stdout, string Stderr)>> install,
            TimeSpan timeLimit,
            bool afterRunningInstall = false)
        {
            // The full path is the key, compared case-insensitively, so "C:\P\react-app" and
            // "c:\p\react-app" share one install.
            var key = Path.GetFullPath(reactAppDirectory);

            // With afterRunningInstall, an install already in progress is awaited first, its
            // failure swallowed unless this caller cancelled, and its entry removed, so the code
            // below starts a new install instead of reusing the one just finished.
            if (afterRunningInstall && SharedInstalls.TryGetValue(key, out var running))
            {
                try
                {
                    await running.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // The coordinator handles failed/expired installs and retries from a clean state.
                }

                // A project may be deleted, restored, and installed again between
                // the pipeline's cheap NeedsInstall check and this call.
                SharedInstalls.TryRemove(new(key, running));
            }
            // Assigned in two steps because the lambda refers to candidate, which must be
            // definitely assigned before it can be captured.
            Lazy<Task<(bool Success, string Stdout, string Stderr)>> candidate = null;
            candidate = new(() =>
            {
                // Lazy runs this factory once even when several threads read Value, and only the
                // Lazy that GetOrAdd keeps is ever read, so the losing candidates never start npm.
                var task = Task.Run(() => InstallFromCleanStateAsync(key, install, timeLimit));
                // Removes the entry by key and this exact Lazy when the install ends, so the next
                // call starts a new install and a newer entry for the same key is left alone.
                task.ContinueWith(_ => SharedInstalls.TryRemove(new(key, candidate)),
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                return task;
            });
            var shared = SharedInstalls.GetOrAdd(key, candidate).Value;
            // WaitAsync lets this caller stop waiting on its own token without cancelling the
            // shared task.
            return await shared.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one install with interruption tracking: clears a half-written node_modules, parks
        /// the completion marker while npm runs, then restores or drops the parked marker by
        /// outcome.
        /// </summary>
        private static async Task<(bool Success, string Stdout, string Stderr)> InstallFromCleanStateAsync(
            string reactAppDirectory,
            Func<string, CancellationToken, Task<(bool Success, string Stdout, string Stderr)>> install,
            TimeSpan timeLimit)
        {
            var nodeModules = Path.Combine(reactAppDirectory, "node_modules");
            // An interrupted install left node_modules without a marker; deleting it stops npm
            // from building on a partial tree.
            if (IsInterruptedInstall(reactAppDirectory))
            {
                var cleanupFailure = await TryDeleteDirectoryAsync(nodeModules).ConfigureAwait(false);
                if (cleanupFailure is not null)
                {
                    return (false, string.Empty, cleanupFailure);
                }
            }

            var marker = Path.Combine(nodeModules, CompletionMarker);
            var parked = Path.Combine(nodeModules, ParkedCompletionMarker);
            // Parking the marker means a crash or kill from here on leaves node_modules looking
            // interrupted; on success npm writes a new marker.
            if (File.Exists(marker))
            {
                File.Move(marker, parked, overwrite: true);
            }

            // The install is stopped by app exit or by the time limit, not by any caller's token.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(AppLocalExiting.Token);
            limit.CancelAfter(timeLimit);
            (bool Success, string Stdout, string Stderr) result;
            try
            {
                result = await install(reactAppDirectory, limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The linked token tells which source fired; otherwise the message reports the
                // limit, for example "20 minutes".
                return (false, string.Empty,
                    AppLocalExiting.IsCancellationRequested
                        ? "npm install stopped because ZensaVex Studio closed."
                        : $"npm install did not finish within {timeLimit.TotalMinutes:0} minutes.");
            }
            // A failed install that wrote no new marker gets the old one back, so node_modules
            // counts as complete again; in every other case the parked copy is deleted.
            if (!result.Success && File.Exists(parked) && !File.Exists(marker))
            {
                File.Move(parked, marker);
            }
            else if (File.Exists(parked))
            {
                File.Delete(parked);
            }

            return result;
        }

        /// <summary>
        /// Returns null when the folder is gone or was removed, otherwise a user-facing message
        /// after four failed attempts.
        /// </summary>
        private static async Task<string> TryDeleteDirectoryAsync(string path)
        {
            const int maxAttempts = 4;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, recursive: true);
                    }
                    return null;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Read-only files block a recursive delete, so their attribute is cleared
                    // before the next attempt.
                    if (exception is UnauthorizedAccessException)
                    {
                        ClearReadOnlyFiles(path);
                    }
                    if (attempt == maxAttempts)
                    {
                        Serilog.Log.Warning(exception, "Could not remove the incomplete node_modules in {Directory}", path);
                        return "Could not remove the incomplete node_modules (" + exception.Message +
                            "). Close programs that use this project and try again.";
                    }

                    // Waits 250 ms times the attempt number squared: 250 ms, then 1 s, then 2.25 s
                    // between the four attempts.
                    await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt * attempt)).ConfigureAwait(false);
                }
            }
            return null;
        }

        private static void ClearReadOnlyFiles(string path)
        {
            try
            {
                // Reparse points are skipped, so junctions and symlinks inside node_modules are
                // not followed into other folders.
                var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
                foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", options))
                {
                    if (file.IsReadOnly)
                    {
                        file.IsReadOnly = false;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when node_modules holds any entry other than the parked marker yet has no
        /// completion marker; a folder holding only the parked marker is not treated as
        /// interrupted.
        /// </summary>
        public static bool IsInterruptedInstall(string reactAppDirectory)
        {
            var nodeModules = Path.Combine(reactAppDirectory, "node_modules");
            return Directory.Exists(nodeModules)
                && Directory.EnumerateFileSystemEntries(nodeModules)
                    .Any(entry => !entry.EndsWith(ParkedCompletionMarker, StringComparison.Ordinal))
                && !File.Exists(Path.Combine(nodeModules, CompletionMarker));
        }

        /// <summary>
        /// Runs an arbitrary npm command after checking the tools and folder; success is exit code
        /// 0, with buffered output returned.
        /// </summary>
        internal static async Task<(bool Success, string Stdout, string Stderr)> RunNpmCommandAsync(
            string workingDirectory,
            string arguments,
            CancellationToken cancellationToken,
            IDictionary<string, string> extraEnv = null,
            ILocalizer localizer = null)
        {
            var resolvedLocalizer = ResolveLocalizer(localizer);
            var toolsError = EnsureNodeToolsInstalled(localizer);
            if (toolsError is not null)
            {
                return (false, string.Empty, toolsError.Details);
            }

            if (string.IsNullOrWhiteSpace(workingDirectory) || !Directory.Exists(workingDirectory))
            {
                return (false, string.Empty, string.Format(resolvedLocalizer.T(LocalStringKey.Node_FrontendDirectoryNotFound), workingDirectory));
            }

            var psi = PrepareNpmPsi(arguments, workingDirectory, extraEnv);

            var result = await RunProcessAndCaptureAsync(psi, cancellationToken);

            return (result.ExitCode == 0, result.Stdout, result.Stderr);
        }

        /// <summary>
        /// Same checks and result shape as RunNpmCommandAsync, but runs npx from the Tools Node
        /// directory.
        /// </summary>
        public async Task<(bool Success, string Stdout, string Stderr)> RunNpxCommandAsync(
            string workingDirectory,
            string arguments,
            CancellationToken cancellationToken,
            IDictionary<string, string> extraEnv = null,
            ILocalizer localizer = null)
        {
            var resolvedLocalizer = ResolveLocalizer(localizer);
            var toolsError = EnsureNodeToolsInstalled(localizer);
            if (toolsError is not null)
            {
                return (false, string.Empty, toolsError.Details);
            }

            if (string.IsNullOrWhiteSpace(workingDirectory) || !Directory.Exists(workingDirectory))
            {
                return (false, string.Empty, string.Format(resolvedLocalizer.T(LocalStringKey.Node_FrontendDirectoryNotFound), workingDirectory));
            }

            var psi = PrepareNpxPsi(arguments, workingDirectory, extraEnv);

            var result = await RunProcessAndCaptureAsync(psi, cancellationToken);

            return (result.ExitCode == 0, result.Stdout, result.Stderr);
        }

        /// <summary>
        /// Blocks until the install finishes; GetResult rethrows the original exception rather than
        /// an AggregateException.
        /// </summary>
        public (bool Success, string Stdout, string Stderr) InstallDependencies(string reactAppDirectory)
        {
            // Blocking overload that never runs a second install for the same project
            // while another one is in progress.
            return EnsureDependenciesInstalledAsync(
                reactAppDirectory, CancellationToken.None, afterRunningInstall: true).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Looks for node-v* folders under the user profile's Tools/node and returns the one with
        /// the highest version; throws DirectoryNotFoundException when the parent or every
        /// versioned folder is missing.
        /// </summary>
        protected static string ToolsNodeRoot(ILocalizer localizer = null)
        {
            var resolvedLocalizer = ResolveLocalizer(localizer);
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var nodeParent = Path.Combine(userProfile, "Tools", "node");
            if (!Directory.Exists(nodeParent))
            {
                throw new DirectoryNotFoundException(string.Format(resolvedLocalizer.T(LocalStringKey.Node_NodeParentDirectoryNotFound), nodeParent));
            }

            var candidates = Directory.GetDirectories(nodeParent, "node-v*", SearchOption.TopDirectoryOnly);
            if (candidates.Length == 0)
            {
                throw new DirectoryNotFoundException(string.Format(resolvedLocalizer.T(LocalStringKey.Node_NoVersionedNodeDirectoryFound), nodeParent));
            }

            // Example: node-v18.17.0-win-x64 and node-v20.11.1-win-x64 give versions 18.17.0 and
            // 20.11.1, so the second wins. Folders whose version cannot be parsed count as 0.0 and
            // are ordered by path, descending.
            var picked = candidates
                .Select(p => new { Path = p, Version = TryParseNodeDirVersion(p) })
                .OrderByDescending(x => x.Version)
                .ThenByDescending(x => x.Path)
                .First();

            return picked.Path;
        }

        /// <summary>
        /// On Windows node.exe sits in the root; elsewhere the root or its bin folder is tried.
        /// </summary>
        protected static string GetToolsNodeExe(ILocalizer localizer = null)
        {
            var root = ToolsNodeRoot(localizer);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Combine(root, "node.exe");
            }

            var unixCandidates = new[]
            {
                Path.Combine(root, "node"),
                Path.Combine(root, "bin", "node"),
            };

            // When neither Unix candidate exists, the bin path is returned, so the caller's
            // File.Exists check fails and error messages show that path.
            var existing = unixCandidates.FirstOrDefault(File.Exists);
            return existing ?? unixCandidates.Last();
        }

        /// <summary>
        /// Same root and lookup rules as GetToolsNodeExe, for npm.
        /// </summary>
        protected static string GetToolsNpmCmd(ILocalizer localizer = null)
        {
            var root = ToolsNodeRoot(localizer);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Combine(root, "npm.cmd");
            }

            var unixCandidates = new[]
            {
                Path.Combine(root, "npm"),
                Path.Combine(root, "bin", "npm"),
            };

            var existing = unixCandidates.FirstOrDefault(File.Exists);
            return existing ?? unixCandidates.Last();
        }

        /// <summary>
        /// Same root and lookup rules as GetToolsNodeExe, for npx.
        /// </summary>
        protected static string GetToolsNpxCmd(ILocalizer localizer = null)
        {
            var root = ToolsNodeRoot(localizer);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Combine(root, "npx.cmd");
            }

            var unixCandidates = new[]
            {
                Path.Combine(root, "npx"),
                Path.Combine(root, "bin", "npx"),
            };

            var existing = unixCandidates.FirstOrDefault(File.Exists);
            return existing ?? unixCandidates.Last();
        }

        /// <summary>
        /// Reads the version between "node-v" and the next dash; "node-v20.11.1-linux-x64" gives
        /// 20.11.1, and any unparseable name gives 0.0.
        /// </summary>
        private static Version TryParseNodeDirVersion(string dirPath)
        {
            var name = Path.GetFileName(dirPath) ?? string.Empty;
            var idx = name.IndexOf("node-v", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                return new Version(0, 0);
            }

            // Index plus 6 skips the six characters of "node-v".
            var dash = name.IndexOf('-', idx + 6);
            var verStr = dash > 0 ? name.Substring(idx + 6, dash - (idx + 6)) : name.Substring(idx + 6);
            return Version.TryParse(verStr, out var v) ? v : new Version(0, 0);
        }

        /// <summary>
        /// Decides whether npm install must run and gives a localized reason. The checks run in
        /// order and stop at the first that fails: folder exists, node_modules exists and is
        /// non-empty, not interrupted, completion marker present, then lock file and package.json
        /// present and not newer than the marker.
        /// </summary>
        public static bool NeedsInstall(string reactAppDir, out string reason, ILocalizer localizer = null)
        {
            // A timestamp that cannot be read becomes DateTime.MinValue; for the marker this makes
            // any lock or package.json time count as newer.
            DateTime TryGetLastWriteUtc(string path)
            {
                try
                {
                    return File.GetLastWriteTimeUtc(path);
                }
                catch
                {
                    return DateTime.MinValue;
                }
            }
            var resolvedLocalizer = ResolveLocalizer(localizer);
            reason = string.Empty;
            if (string.IsNullOrWhiteSpace(reactAppDir) || !Directory.Exists(reactAppDir))
            {
                reason = string.Format(resolvedLocalizer.T(LocalStringKey.Node_FrontendDirectoryNotFound), reactAppDir);
                return true;
            }

            var nodeModulesPath = Path.Combine(reactAppDir, "node_modules");
            var packageJsonPath = Path.Combine(reactAppDir, "package.json");
            var packageLockPath = Path.Combine(reactAppDir, "package-lock.json");

            if (!Directory.Exists(nodeModulesPath))
            {
                reason = resolvedLocalizer.T(LocalStringKey.Node_NodeModulesMissing);
                return true;
            }

            if (!Directory.EnumerateFileSystemEntries(nodeModulesPath).Any())
            {
                reason = resolvedLocalizer.T(LocalStringKey.Node_NodeModulesEmpty);
                return true;
            }

            // Checked before the marker test so a partial tree is reported as incomplete rather
            // than as a missing install record.
            if (IsInterruptedInstall(reactAppDir))
            {
                reason = resolvedLocalizer.T(LocalStringKey.Node_NodeModulesIncomplete);
                return true;
            }

            var installMarkerPath = Path.Combine(nodeModulesPath, CompletionMarker);
            if (!File.Exists(installMarkerPath))
            {
                reason = resolvedLocalizer.T(LocalStringKey.Node_InstallRecordMissing);
                return true;
            }

            // The marker's write time stands for when the last install finished.
            var nodeModulesUpdated = TryGetLastWriteUtc(installMarkerPath);

            if (File.Exists(packageLockPath))
            {
                var packageLockUpdated = TryGetLastWriteUtc(packageLockPath);
                // Example: package-lock.json edited after the last install has a later write time
                // than the marker, so an install is requested.
                if (packageLockUpdated > nodeModulesUpdated)
                {
                    reason = resolvedLocalizer.T(LocalStringKey.Node_PackageLockNewerThanNodeModules);
                    return true;
                }
            }
            else
            {
                reason = resolvedLocalizer.T(LocalStringKey.Node_PackageLockNotFound);
                return true;
            }

            if (File.Exists(packageJsonPath))
            {
                var packageJsonUpdated = TryGetLastWriteUtc(packageJsonPath);
                if (packageJsonUpdated > nodeModulesUpdated)
                {
                    reason = resolvedLocalizer.T(LocalStringKey.Node_PackageJsonNewerThanNodeModules);
                    return true;
                }
            }
            else
            {
                reason = resolvedLocalizer.T(LocalStringKey.Node_PackageJsonNotFound);
                return true;
            }

            // Only reached when every check passed; the reason then holds the up-to-date message.
            reason = resolvedLocalizer.T(LocalStringKey.Node_DependenciesUpToDate);
            return false;
        }


        /// <summary>
        /// Renders mermaid source to SVG with mermaid-cli through npx and reports only whether it
        /// succeeded; the input and output files are temporary and deleted before returning.
        /// </summary>
        public async Task<(bool Ok, string Error)> TryRenderMermaidAsync(
            string mermaidSource,
            CancellationToken ct = default)
        {
            string nodeExePath;
            try
            {
                nodeExePath = GetToolsNodeExe();
            }
            catch (Exception ex)
            {
                // ToolsNodeRoot throws when the Tools folders are missing; that and the existence
                // checks below share the NPX_NOT_FOUND prefix so a caller can tell a missing
                // toolchain from a render error.
                return (false, "NPX_NOT_FOUND: " + ex.Message);
            }

            if (!File.Exists(nodeExePath))
            {
                return (false, "NPX_NOT_FOUND: Node not found at " + nodeExePath);
            }

            var npxCmd = GetToolsNpxCmd();
            if (!File.Exists(npxCmd))
            {
                return (false, "NPX_NOT_FOUND: npx not found at " + npxCmd);
            }

            var mermaidTempDir = Path.Combine(Path.GetTempPath(), "ride-mermaid-local");
            Directory.CreateDirectory(mermaidTempDir);

            // Random file names let concurrent renders share one temp folder without overwriting
            // each other.
            var inputPath = Path.Combine(mermaidTempDir, Guid.NewGuid().ToString("N") + ".mmd");
            var outputPath = Path.Combine(mermaidTempDir, Guid.NewGuid().ToString("N") + ".svg");

            try
            {
                await File.WriteAllTextAsync(inputPath, mermaidSource, Encoding.UTF8, ct);

                // npx.cmd is started directly here, without the cmd.exe wrapper or PATH changes
                // the Prepare methods apply; -y answers the npx install prompt.
                var psi = new ProcessStartInfo
                {
                    FileName = npxCmd,
                    Arguments = $"-y @mermaid-js/mermaid-cli@10.9.1 -i \"{inputPath}\" -o \"{outputPath}\" -b none -f svg",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var proc = new Process { StartInfo = psi };
                var stdout = new StringBuilder();
                var stderr = new StringBuilder();

                proc.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
                proc.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };

                try
                {
                    if (!proc.Start())
                    {
                        return (false, $"Failed to start '{npxCmd}'.");
                    }
                }
                catch (Exception ex)
                {
                    return (false, $"Failed to launch {npxCmd}: {ex.Message}");
                }

                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // Waits at most 120 seconds on a thread-pool thread; the token is passed to
                // Task.Run only.
                var waited = await Task.Run(() => proc.WaitForExit(120_000), ct);

                if (!waited)
                {
                    try
                    {
                        ProcessUtilities.KillProcessTree(proc);
                    }
                    catch
                    {
                    }
                    return (false, "mermaid-cli timed out after 120s");
                }

                // A non-zero exit reports stderr, or stdout when stderr is blank, or a generic
                // message when both are blank.
                if (proc.ExitCode != 0)
                {
                    var error = stderr.ToString().Trim();
                    if (string.IsNullOrWhiteSpace(error))
                    {
                        error = stdout.ToString().Trim();
                    }
                    if (string.IsNullOrWhiteSpace(error))
                    {
                        error = "Unknown error running mermaid-cli.";
                    }

                    return (false, error);
                }

                if (!File.Exists(outputPath))
                {
                    return (false, "mermaid-cli did not produce an output SVG file.");
                }

                return (true, null);
            }
            finally
            {
                // Each delete has its own try so a failure on the input file does not stop removal
                // of the output file.
                try
                {
                    if (File.Exists(inputPath))
                    {
                        File.Delete(inputPath);
                    }
                }
                catch
                {
                }

                try
                {
                    if (File.Exists(outputPath))
                    {
                        File.Delete(outputPath);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
