/*
 * Holds one selectable choice for a question, with a stable key, a display label, and an IsOther
 * flag.
 */
namespace Contracts.Domain.Logic.SystemContext.Questionnaires;

public class AnswerOption
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsOther { get; set; }
}
