/*
 * Captures a finished command's exit code with its output and error text.
 */
namespace Contracts.Domain.Logic;

public class CommandResult
{
    public int ExitCode { get; set; }
    public string? Output { get; set; }
    public string? Error { get; set; }
}
