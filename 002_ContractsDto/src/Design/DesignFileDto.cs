/*
 * One design file by path, with base and current content, either possibly null.
 */
namespace Contracts.Dto.Design;

public class DesignFileDto
{
    public string Path { get; set; } = string.Empty;

    public string? BaseContent { get; set; }

    public string? Content { get; set; }
}
