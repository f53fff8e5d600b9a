/*
 * Asks to create a local project in a workspace, with a name, an optional description, and
 * Electron desktop and version flow flags.
 */
namespace Contracts.Dto;

public class CreateLocalProjectRequestDto
{
    public Guid WorkspaceId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string? ProjectDescription { get; set; }
    public bool CreateDesktopElectronProject { get; set; }
    public bool UseVersionFlow { get; set; }
}
