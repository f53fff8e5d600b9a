namespace Contracts.Dto;

public class GreetingResponseDto
{
    public string Message { get; set; } = string.Empty;
}
