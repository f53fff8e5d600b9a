/*
 * Records one question's answer, keyed by QuestionKey, with separate nullable slots for option
 * keys, text, number and boolean.
 */
namespace Contracts.Domain.Logic.SystemContext.Questionnaires;

public class QuestionAnswer
{
    public string QuestionKey { get; set; } = string.Empty;
    public List<string>? SelectedOptionKeys { get; set; }
    public string? Text { get; set; }
    public double? Number { get; set; }
    public bool? Boolean { get; set; }
}
