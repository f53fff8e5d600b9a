namespace Contracts.Dto.SemanticNavigation;

public class ReadCallStackRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public string MethodName { get; set; } = string.Empty;
    /// <summary>
    /// Narrows an overloaded method, e.g. "(string, int)".
    /// </summary>
    public string? MethodSignature { get; set; }
}
