namespace Contracts.Dto.SemanticNavigation;

public class GetReferencesRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    /// <summary>
    /// A member of ClassName; blank means references to the class itself.
    /// </summary>
    public string? MemberName { get; set; }
}
