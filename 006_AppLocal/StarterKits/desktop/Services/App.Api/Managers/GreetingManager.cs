using Contracts.Dto;

namespace App.Api.Managers;

public class GreetingManager
{
    public Task<GreetingResponseDto> Greet(GreetingRequestDto request) =>
        Task.FromResult(new GreetingResponseDto { Message = $"Hello, {request.Name}!" });
}
