/*
 * Carries a single flag for whether the project is an Electron desktop app.
 */
namespace Contracts.Dto;

public class ProjectFlavorDto
{
    public bool IsDesktopElectron { get; set; }
}
