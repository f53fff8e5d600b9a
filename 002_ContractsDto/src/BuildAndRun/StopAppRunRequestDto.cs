/*
 * Asks to stop an app run; RunId is nullable and may be absent.
 */
namespace Contracts.Dto.BuildAndRun;

public class StopAppRunRequestDto
{
    public string? RunId { get; set; }
}
