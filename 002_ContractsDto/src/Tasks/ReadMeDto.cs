/*
 * Wraps readme text as a single Content string, empty by default.
 */
namespace Contracts.Dto.Tasks;

public class ReadMeDto
{
    public string Content { get; set; } = string.Empty;
}
