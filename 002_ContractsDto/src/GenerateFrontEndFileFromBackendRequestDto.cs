/*
 * Names a project and a relative file path to generate a front-end file from.
 */
namespace Contracts.Dto;

public class GenerateFrontEndFileFromBackendRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string RelativeFilePath { get; set; } = string.Empty;
}
