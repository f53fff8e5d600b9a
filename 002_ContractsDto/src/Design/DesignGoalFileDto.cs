/*
 * Pairs a design file path with its base content and goal content, either possibly null.
 */
namespace Contracts.Dto.Design;

public class DesignGoalFileDto
{
    public string Path { get; set; } = string.Empty;

    public string? BaseContent { get; set; }

    public string? GoalContent { get; set; }
}
