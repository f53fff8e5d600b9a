/*
 * A screenshot URL with its viewport name, which is "desktop" unless something else is set.
 */
namespace Contracts.Dto.Design;

public class DesignScreenshotDto
{
    public string Url { get; set; } = string.Empty;

    public string Viewport { get; set; } = "desktop";
}
