/*
 * Two optional counts, console and network; null leaves either unset.
 */
namespace Contracts.Domain.Logic;

public class AppControlToolArgs
{
    public int? ConsoleCount { get; set; }
    public int? NetworkCount { get; set; }
}
