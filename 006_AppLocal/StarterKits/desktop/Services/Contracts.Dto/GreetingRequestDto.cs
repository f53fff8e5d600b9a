using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class GreetingRequestDto
{
    public string Name { get; set; } = string.Empty;
    public GreetingTone Tone { get; set; }
}
