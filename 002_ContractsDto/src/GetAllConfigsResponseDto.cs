/*
 * Returns the list of config items; the list starts empty.
 */
namespace Contracts.Dto;

public class GetAllConfigsResponseDto
{
    public List<ConfigItemDto> Configs { get; set; } = new();
}
