/*
 * Runs the shadcn CLI with npx in a project's react-app folder to search the registry, view items
 * or add them to the app. Each public method first builds an argument string from the request.
 * Input that is rejected returns a failed result and starts no process. RunAsync starts npx with a
 * fixed environment and a timeout, and turns the success flag, stdout and stderr (with ANSI
 * escapes removed) into one ShadcnToolResultDto.
 */
using System.Text.RegularExpressions;
using App.Local.Accessors;
using Contracts.Dto;

namespace App.Local.Engines;

/// <summary>
/// shadcn/ui components for a project's react-app, through the shadcn CLI run by npx from the
/// bundled Node: "search" lists registry items, "view" prints an item's files, "add" writes items
/// into the app (and installs their npm dependencies). Names without a registry get "@shadcn/".
/// </summary>
public class ShadcnEngine
{
    /// <summary>
    /// Pins the CLI to major version 3. The -y that comes before it lets npx fetch the package
    /// without asking.
    /// </summary>
    private const string ShadcnPackage = "shadcn@3";
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Component names may hold only letters, digits and @ / _ . -, so a name cannot carry a space
    /// or a quote into the command line.
    /// </summary>
    private static readonly Regex SafeName = new("^[A-Za-z0-9@/_.-]+$", RegexOptions.Compiled);
    /// <summary>
    /// Every other character in a search query, including a double quote, becomes a space, so the
    /// query stays inside the quotes it is wrapped in.
    /// </summary>
    private static readonly Regex UnsafeQueryChars = new("[^A-Za-z0-9 @/_.-]", RegexOptions.Compiled);

    private readonly NodeProcessAccessor _nodeProcessAccessor;
    private readonly LocalAppConfiguration _config;

    public ShadcnEngine(NodeProcessAccessor nodeProcessAccessor, LocalAppConfiguration config)
    {
        _nodeProcessAccessor = nodeProcessAccessor;
        _config = config;
    }

    public Task<ShadcnToolResultDto> SearchAsync(string reactProjectRoot, ShadcnToolRequestDto request)
    {
        // A null query becomes empty. For example, card "x" becomes card  x. A query that is empty
        // after trimming leaves out --query, so the whole @shadcn registry is listed.
        var query = UnsafeQueryChars.Replace(request.Query ?? string.Empty, " ").Trim();
        var arguments = $"-y {ShadcnPackage} search @shadcn";
        if (query.Length > 0)
            arguments += $" --query \"{query}\"";
        return RunAsync("Search", reactProjectRoot, arguments);
    }

    public Task<ShadcnToolResultDto> ViewAsync(string reactProjectRoot, ShadcnToolRequestDto request)
    {
        // View qualifies bare names, so "button" is sent as "@shadcn/button" and "@acme/card" is
        // left alone. Add passes names on as given.
        var (names, error) = ReadComponentNames("View", request, qualify: true);
        if (error is not null) return Task.FromResult(error);
        return RunAsync("View", reactProjectRoot, $"-y {ShadcnPackage} view {string.Join(' ', names)}");
    }

    public Task<ShadcnToolResultDto> AddAsync(string reactProjectRoot, ShadcnToolRequestDto request)
    {
        var (names, error) = ReadComponentNames("Add", request, qualify: false);
        if (error is not null) return Task.FromResult(error);
        // This check runs after the names are checked, so a bad name is reported first. A missing
        // react-app folder also ends up here, because File.Exists is false for it, and RunAsync
        // never gets to report the folder.
        if (!File.Exists(Path.Combine(reactProjectRoot, "components.json")))
        {
            return Task.FromResult(new ShadcnToolResultDto
            {
                Success = false,
                Operation = "Add",
                Message = "react-app has no components.json, so shadcn does not know where to put components."
            });
        }
        // --yes skips the prompts; existing files are kept (no --overwrite).
        return RunAsync("Add", reactProjectRoot, $"-y {ShadcnPackage} add {string.Join(' ', names)} --yes");
    }

    private static (List<string> Names, ShadcnToolResultDto? Error) ReadComponentNames(string operation, ShadcnToolRequestDto request, bool qualify)
    {
        // Blank names are dropped and the rest trimmed. Names that differ only in case collapse to
        // the first one, so "Button" and "button" leave just "Button".
        var names = request.Components
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (names.Count == 0)
            return (names, new ShadcnToolResultDto { Success = false, Operation = operation, Message = "Name at least one component." });

        var invalid = names.Where(n => !SafeName.IsMatch(n)).ToList();
        if (invalid.Count > 0)
            return (names, new ShadcnToolResultDto { Success = false, Operation = operation, Message = "Invalid component name(s): " + string.Join(", ", invalid) });

        if (qualify)
            names = names.Select(n => n.StartsWith('@') ? n : "@shadcn/" + n).ToList();
        return (names, null);
    }

    private async Task<ShadcnToolResultDto> RunAsync(string operation, string reactProjectRoot, string arguments)
    {
        if (!Directory.Exists(reactProjectRoot))
        {
            return new ShadcnToolResultDto { Success = false, Operation = operation, Message = $"React app folder not found: {reactProjectRoot}" };
        }

        using var cts = new CancellationTokenSource(CommandTimeout);
        // FORCE_COLOR=0 alone turns colour off (with NO_COLOR too, Node warns on stderr); the CLI reads its registry's
        // base address from REGISTRY_URL.
        var env = new Dictionary<string, string>
        {
            ["CI"] = "1", ["FORCE_COLOR"] = "0", ["REGISTRY_URL"] = _config.ShadcnRegistryUrl.TrimEnd('/')
        };
        var (success, stdout, stderr) = await _nodeProcessAccessor.RunNpxCommandAsync(reactProjectRoot, arguments, cts.Token, env);

        // On success, any stderr text is appended to Output after a newline. On failure, it is
        // appended to Message instead, and Output holds only stdout.
        var output = StripAnsi(stdout).Trim();
        var errors = StripAnsi(stderr).Trim();
        return new ShadcnToolResultDto
        {
            Success = success,
            Operation = operation,
            Message = success
                ? $"shadcn {operation.ToLowerInvariant()} completed."
                : $"shadcn {operation.ToLowerInvariant()} failed." + (errors.Length > 0 ? "\n" + errors : string.Empty),
            Output = success && errors.Length > 0 ? output + "\n" + errors : output
        };
    }

    /// <summary>
    /// Removes CSI escape sequences such as "\x1B[32m": ESC and '[', then parameter bytes,
    /// intermediate bytes and one final byte. A null input gives an empty string.
    /// </summary>
    private static string StripAnsi(string text) =>
        Regex.Replace(text ?? string.Empty, @"\x1B\[[0-9;?]*[ -/]*[@-~]", string.Empty);
}
