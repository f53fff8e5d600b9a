/*
 * Asks for the app run status of one project, named by ProjectName.
 */
namespace Contracts.Dto.BuildAndRun;

public class GetAppRunStatusRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
}
