using Contracts.Domain.Enums;

namespace Contracts.Dto.SemanticNavigation;

public class SemanticClassReadOperationRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public List<string>? ClassNames { get; set; }
    public SemanticClassReadOperationType Operation { get; set; }
    /// <summary>
    /// ClassMethods only: method names to read; empty reads every method.
    /// </summary>
    public List<string> TargetMethods { get; set; } = new();
}
