/*
 * Names a manager and method to invoke, with positional parameters defaulting to an empty array.
 */
namespace Contracts.Dto;

public class ServiceInvocationRequestDto
{
    public string ManagerName { get; set; } = string.Empty;
    public string MethodName { get; set; } = string.Empty;
    public object[] Parameters { get; set; } = [];
}
