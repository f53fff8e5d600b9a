/*
 * Names a design file and a change label as plain strings, both defaulting to empty.
 */
namespace Contracts.Dto.Design;

public class DesignFileEntryDto
{
    public string Path { get; set; } = string.Empty;

    public string Change { get; set; } = string.Empty;
}
