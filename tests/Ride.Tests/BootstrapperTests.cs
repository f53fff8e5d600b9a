/*
 * Runs the dependency bootstrapper as a separate dotnet process with HOME set to a new temp
 * folder, and turns its '@@ride-setup ' stdout lines into JSON events. Other tests call its
 * parsing and formatting helpers in-process, and reach the non-public version parsers through
 * reflection.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using BootstrapperProgram = Ride.DependencyBootstrapper.Program;

namespace Ride.Tests;

public class BootstrapperTests
{
    /// <summary>
    /// Stdout is read to the end before WaitForExit; stderr is read only to drain it, and lines
    /// without the prefix are ignored.
    /// </summary>
    static (int Code, List<JsonElement> Events, string Home) RunInMadeHome(params string[] args)
    {
        var home = Directory.CreateTempSubdirectory("ride-home-").FullName;
        var dll = Path.Combine(AppContext.BaseDirectory, "Ride.DependencyBootstrapper.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        var events = stdout.Split('\n')
            .Where(l => l.StartsWith("@@ride-setup "))
            .Select(l => JsonDocument.Parse(l["@@ride-setup ".Length..]).RootElement.Clone())
            .ToList();
        return (p.ExitCode, events, home);
    }

    /// <summary>
    /// Last means a step reported more than once is judged by its final state; a step never
    /// reported makes Last throw.
    /// </summary>
    static string State(List<JsonElement> events, string step) =>
        events.Last(e => e.GetProperty("step").GetString() == step).GetProperty("state").GetString()!;

    [Fact]
    public void VerifyOnly_InEmptyHome_ReportsMissingToolsAndFinishes()
    {
        var (code, events, _) = RunInMadeHome("--verify-only");

        // Verify-only exits 0 even though the tools are missing.
        Assert.Equal(0, code);
        Assert.Equal("missing", State(events, "dotnet"));
        Assert.Equal("missing", State(events, "node"));
        Assert.Equal("done", State(events, "setup"));
    }

    [Fact]
    public void Setup_WithoutInstallerForPlatform_FailsAndWritesErrorLog()
    {
        var (code, events, home) = RunInMadeHome();

        Assert.Equal(1, code);
        Assert.Equal("failed", State(events, "dotnet"));
        Assert.Equal("failed", State(events, "setup"));
        // A failed setup leaves its error log under Tools/.cache/installers in the given home.
        Assert.True(File.Exists(Path.Combine(home, "Tools", ".cache", "installers", "bootstrapper-error.log")));
    }

    /// <summary>
    /// Finds the non-public static parser by name and returns what it yields, null included.
    /// </summary>
    static Version? Parse(string method, string text) =>
        (Version?)typeof(BootstrapperProgram).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [text]);

    /// <summary>
    /// The dotnet cases pick 8.0.418 over 6.0.100 and 9.0.100 and give null when only 9.0.100 is
    /// there; the git suffix after three parts is cut off.
    /// </summary>
    [Theory]
    [InlineData("ParseDotnet", "6.0.100 [/x/sdk]\n8.0.418 [/x/sdk]\n9.0.100 [/x/sdk]", "8.0.418")]
    [InlineData("ParseDotnet", "9.0.100 [/x/sdk]", null)]
    [InlineData("ParseNode", "v23.9.0\n", "23.9.0")]
    [InlineData("ParseNode", "node: not found", null)]
    [InlineData("ParseGit", "git version 2.39.5", "2.39.5")]
    [InlineData("ParseGit", "git version 2.50.1.windows.1", "2.50.1")]
    public void VersionParsers_ReadToolOutput(string method, string output, string? expected)
    {
        Assert.Equal(expected, Parse(method, output)?.ToString());
    }

    [Fact]
    public void FormatSetupEvent_OmitsBlankDetailAndEscapesText()
    {
        // A detail of only whitespace leaves the detail key out entirely.
        Assert.Equal("{\"step\":\"node\",\"state\":\"ready\"}", BootstrapperProgram.FormatSetupEvent("node", "ready", " "));
        var withDetail = JsonDocument.Parse(BootstrapperProgram.FormatSetupEvent("git", "failed", "bad \"quote\"\n")).RootElement;
        Assert.Equal("bad \"quote\"\n", withDetail.GetProperty("detail").GetString());
    }

    /// <summary>
    /// /X against /x gives false, so the comparison is case-sensitive; a null current value never
    /// matches.
    /// </summary>
    [Theory]
    [InlineData(null, "/x", false)]
    [InlineData("/x", "/x", true)]
    [InlineData("/X", "/x", false)]
    public void UserEnvironmentValueMatches_IsOrdinalOffWindows(string? current, string value, bool expected)
    {
        Assert.Equal(expected, BootstrapperProgram.UserEnvironmentValueMatches(current, value));
    }
}
