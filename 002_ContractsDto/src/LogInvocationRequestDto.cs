/*
 * Records one call to a manager method: the manager and method names, the status code, the
 * duration in milliseconds, the request headers, and optional parameter and response JSON.
 */
namespace Contracts.Dto;

public class LogInvocationRequestDto
{
    public string ManagerName { get; set; } = string.Empty;
    public string MethodName { get; set; } = string.Empty;
    public int StatusCode { get; set; }
    public long DurationMs { get; set; }
    public Dictionary<string, string> RequestHeaders { get; set; } = new();
    public string? ParameterJson { get; set; }
    public string? ResponseBodyJson { get; set; }
}
